namespace GModAddonShrinker {
	/// <summary>A texture decoded to BGRA pixels, with its output and original size and format.</summary>
	public sealed class DecodedTexture {
		/// <summary>
		/// Four bytes per pixel, in blue, green, red, alpha order.
		/// </summary>
		public byte[] Bgra;
		public int Width, Height;
		public int OutWidth, OutHeight, OutFormat;
		public int OrigWidth, OrigHeight, OrigFormat;
		public bool HasAlpha;
		public string Problem;
		public bool Limited;
	}
}
