using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace GModAddonShrinker {

  public sealed class VtfInfo {
    const uint FLAG_ENVMAP = 0x00004000;

    public int VersionMajor, VersionMinor, HeaderSize, Width, Height, Frames, Faces, Depth, Format, MipCount;
    public uint Flags;
    //where the image data starts - the image data always ends the file
    public long HiResOffset;
    public long FileLength;
    public string Problem;   //null when it's a standard texture we can work out

    //how many sizes the image can take; for a texture without mipmaps, every halving down to 1 pixel
    public int Sizes;

    public bool Single { get { return MipCount == 1; } }

    public static string FormatName(int f) {
      switch (f) {
        case 0: return "RGBA8888";   case 1: return "ABGR8888";   case 2: return "RGB888";    case 3: return "BGR888";
        case 4: return "RGB565";     case 5: return "I8";         case 6: return "IA88";      case 7: return "P8";
        case 8: return "A8";         case 9: return "RGB888 bluescreen"; case 10: return "BGR888 bluescreen";
        case 11: return "ARGB8888";  case 12: return "BGRA8888";  case 13: return "DXT1";    case 14: return "DXT3";
        case 15: return "DXT5";      case 16: return "BGRX8888";  case 17: return "BGR565";   case 18: return "BGRX5551";
        case 19: return "BGRA4444";  case 20: return "DXT1 1-bit alpha"; case 21: return "BGRA5551";
        case 22: return "UV88";      case 23: return "UVWQ8888";
        case 24: return "RGBA16161616F"; case 25: return "RGBA16161616"; case 26: return "UVLX8888";
      }
      return "format " + f;
    }

    //bytes one image of the given format and size takes up, or -1 if VTF has no sensible layout for it
    public static long BytesFor(int format, int w, int h) {
      w = Math.Max(1, w); h = Math.Max(1, h);
      // The block count rounds each side up to whole 4x4 blocks, with at least one block, so a 5x3
      // DXT1 image is 2x1 blocks, or 16 bytes.
      long blocks = (long)Math.Max(1, (w + 3) / 4) * Math.Max(1, (h + 3) / 4);
      switch (format) {
        case 13: case 20: return blocks * 8;
        case 14: case 15: return blocks * 16;
        case 0: case 1: case 11: case 12: case 16: case 23: case 26: return (long)w * h * 4;
        case 2: case 3: case 9: case 10: return (long)w * h * 3;
        case 4: case 6: case 17: case 18: case 19: case 21: case 22: return (long)w * h * 2;
        case 5: case 7: case 8: return (long)w * h;
        case 24: case 25: return (long)w * h * 8;
      }
      return -1;
    }

    //bytes a mip (one mip of the image, with its frames, faces and depth) takes up
    public long MipBytes(int level) {
      // The shift can reach zero on the shorter side, and BytesFor clamps it back to 1, so a
      // 256x64 image at level 7 is counted as 2x1.
      return BytesFor(Format, Width >> level, Height >> level) * Frames * Faces * Depth;
    }

    static uint U32(byte[] d, int o) { return BitConverter.ToUInt32(d, o); }
    static int I32(byte[] d, int o) { return BitConverter.ToInt32(d, o); }
    static int U16(byte[] d, int o) { return BitConverter.ToUInt16(d, o); }

    //head is the first 4 KB of the file, fileLength is the whole file size
    public static VtfInfo Read(byte[] head, long fileLength) {
      VtfInfo v = new VtfInfo() { FileLength = fileLength };
      // Fields up to offset 72 are read unconditionally, so anything shorter or without the
      // signature stops here before any of them is touched.
      if (head.Length < 72 || head[0] != 'V' || head[1] != 'T' || head[2] != 'F' || head[3] != 0) { v.Problem = "not a VTF file"; return v; }
      v.VersionMajor = (int)U32(head, 4);
      v.VersionMinor = (int)U32(head, 8);
      v.HeaderSize = (int)U32(head, 12);
      v.Width = U16(head, 16);
      v.Height = U16(head, 18);
      v.Flags = U32(head, 20);
      v.Frames = Math.Max(1, U16(head, 24));
      int firstFrame = U16(head, 26);
      v.Format = I32(head, 52);
      v.MipCount = head[56];
      int thumbFormat = I32(head, 57);
      int thumbW = head[61], thumbH = head[62];
      // The depth field is only read for minor version 2 and up; older headers are treated as
      // depth 1.
      v.Depth = v.VersionMinor >= 2 ? Math.Max(1, U16(head, 63)) : 1;
      if ((v.Flags & FLAG_ENVMAP) != 0)
        v.Faces = (v.VersionMinor < 5 && firstFrame != 0xFFFF) ? 7 : 6;   //before version 7.5 a spherical environment map included a fallback face
      else v.Faces = 1;

      if (v.VersionMajor != 7) { v.Problem = "unknown VTF version"; return v; }
      if (BytesFor(v.Format, 4, 4) < 0) { v.Problem = "unsupported format (" + FormatName(v.Format) + ")"; return v; }
      if (v.Depth > 1) { v.Problem = "volume texture"; return v; }
      if (v.Width == 0 || v.Height == 0) { v.Problem = "empty texture"; return v; }

      //where the high-res image starts, and where everything else in the file is accounted for
      if (v.VersionMinor >= 3) {
        int n = (int)U32(head, 68);
        // Only the first 4 KB is read, so every 8-byte resource entry from offset 80 on has to fit
        // inside it, and the count is capped at 32.
        if (n > 32 || 80 + n * 8 > head.Length) { v.Problem = "unexpected header"; return v; }
        long hi = -1;
        List<long> other = new List<long>();
        for (int i = 0; i < n; i++) {
          int o = 80 + i * 8;
          byte t0 = head[o], t1 = head[o+1], t2 = head[o+2], t3 = head[o+3];
          uint off = U32(head, o + 4);
          if (t0 == 0x30 && t1 == 0 && t2 == 0) hi = off;            //the image data
          else if ((t3 & 0x02) == 0) other.Add(off);                 //anything else (eg. particle sheets)
        }
        if (hi < 0) { v.Problem = "no image data"; return v; }
        // The image data has to end the file, because MipOffset, SizeAs and the rewriters all
        // append mips from HiResOffset to the end; any resource stored after it rules that out.
        if (other.Any(o => o > hi)) { v.Problem = "extra data after the image"; return v; }
        v.HiResOffset = hi;
      }
      else {
        // Older versions have no resource list, so the image is taken to follow the header and the
        // thumbnail directly; no thumbnail bytes are counted when its format is negative or it has
        // no size.
        long thumbBytes = thumbFormat >= 0 && thumbW > 0 && thumbH > 0 ? BytesFor(thumbFormat, thumbW, thumbH) : 0;
        if (thumbBytes < 0) { v.Problem = "unexpected thumbnail format"; return v; }
        v.HiResOffset = (long)v.HeaderSize + thumbBytes;
      }

      long total = 0;
      for (int lvl = 0; lvl < v.MipCount; lvl++) total += v.MipBytes(lvl);
      if (v.MipCount == 0) { v.Problem = "no image data"; return v; }
      // An exact match proves the computed mip layout covers the file to the last byte, which
      // every rewrite depends on.
      if (v.HiResOffset + total != fileLength) { v.Problem = "unexpected file layout"; return v; }
      v.Sizes = v.MipCount;

      if (v.MipCount == 1) {
        //no mipmaps - count how many times the image can be halved before it gets down to a single pixel
        if (!CanResize(v.Format)) { v.Problem = "no mipmaps, and it's " + FormatName(v.Format) + ", which this app can't scale down"; return v; }
        while (Math.Max(v.Width >> v.Sizes, v.Height >> v.Sizes) >= 1) v.Sizes++;
      }
      return v;
    }

    public static VtfInfo ReadFile(string path) {
      using (FileStream fs = File.OpenRead(path)) {
        byte[] head = new byte[(int)Math.Min(fs.Length, 4096L)];
        int got = 0;
        // Stream.Read can return fewer bytes than asked for, so it loops until the buffer is full
        // or the stream ends.
        while (got < head.Length) { int r = fs.Read(head, got, head.Length - got); if (r <= 0) break; got += r; }
        VtfInfo v = Read(head, fs.Length);
        if (v.Problem == null && v.Single && v.Format == 13) {
          //no mipmaps, so a shrink would re-encode the image itself, which would throw away
          //any cut-out (1-bit alpha) transparency
          fs.Position = v.HiResOffset;
          byte[] img = new byte[fs.Length - v.HiResOffset];
          got = 0;
          while (got < img.Length) { int r = fs.Read(img, got, img.Length - got); if (r <= 0) break; got += r; }
          // Sizes is set to 1 so no smaller size is ever offered for this texture.
          if (Dxt1CutOut(img)) { v.Problem = "no mipmaps, and scaling it down would lose its DXT1 cut-out transparency"; v.Sizes = 1; }
        }
        return v;
      }
    }

    //does any 4x4 block of a DXT1 image use the transparent (color3 = 3) mode?
    static bool Dxt1CutOut(byte[] d) {
      // Each block is 8 bytes, and a partial block at the end is ignored.
      for (int i = 0; i + 8 <= d.Length; i += 8) {
        int c0 = d[i] | (d[i+1] << 8), c1 = d[i+2] | (d[i+3] << 8);
        if (c0 > c1) continue;   //c0 > c1 is the 4-color mode, which has no transparent index
        // There are 16 pixels of 2 bits each, with pixel p at bits 2p..2p+1; index 3 is
        // transparent only in the c0 <= c1 mode.
        uint bits = (uint)(d[i+4] | (d[i+5] << 8) | (d[i+6] << 16) | (d[i+7] << 24));
        for (int p = 0; p < 16; p++) if (((bits >> (2 * p)) & 3) == 3) return true;
      }
      return false;
    }

    //formats we can swap for DXT1 or DXT5
    public static bool IsConvertible(int f) { return f == 0 || f == 1 || f == 2 || f == 3 || f == 12 || f == 16; }
    //formats which keep a real alpha channel - converted ones need DXT5 for those
    public static bool HasAlphaChannel(int f) { return f == 0 || f == 1 || f == 12; }

    //where one mip level starts in the file (the smaller mips are stored first)
    public long MipOffset(int level) {
      long o = HiResOffset;
      // Smaller mips come first, so a level starts after all the levels below it; with 3 mips,
      // level 0 starts at HiResOffset + MipBytes(2) + MipBytes(1).
      for (int l = MipCount - 1; l > level; l--) o += MipBytes(l);
      return o;
    }

    //pixels of one of the uncompressed formats as RGBA8888
    static void ToRgba(byte[] src, long off, int fmt, int pixels, byte[] dst) {
      for (int i = 0; i < pixels; i++) {
        int s = i * 4;
        switch (fmt) {
          case 0: { long o = off + i * 4L; dst[s] = src[o]; dst[s+1] = src[o+1]; dst[s+2] = src[o+2]; dst[s+3] = src[o+3]; break; }    //RGBA
          case 1: { long o = off + i * 4L; dst[s] = src[o+3]; dst[s+1] = src[o+2]; dst[s+2] = src[o+1]; dst[s+3] = src[o]; break; }  //ABGR
          case 2: { long o = off + i * 3L; dst[s] = src[o]; dst[s+1] = src[o+1]; dst[s+2] = src[o+2]; dst[s+3] = 255; break; }        //RGB
          case 3: { long o = off + i * 3L; dst[s] = src[o+2]; dst[s+1] = src[o+1]; dst[s+2] = src[o]; dst[s+3] = 255; break; }        //BGR
          case 12: { long o = off + i * 4L; dst[s] = src[o+2]; dst[s+1] = src[o+1]; dst[s+2] = src[o]; dst[s+3] = src[o+3]; break; }  //BGRA
          // BGRX has no alpha, so it is read as fully opaque.
          default: { long o = off + i * 4L; dst[s] = src[o+2]; dst[s+1] = src[o+1]; dst[s+2] = src[o]; dst[s+3] = 255; break; }        //BGRX
        }
      }
    }

    //does the alpha channel of the image in a file actually hold anything?
    public static bool AlphaUsed(string path, VtfInfo v) {
      if (!HasAlphaChannel(v.Format) || v.Problem != null) return false;
      // The alpha byte is the first of each 4-byte pixel for ABGR and the last for RGBA and BGRA.
      int first = v.Format == 1 ? 0 : 3;
      using (FileStream fs = File.OpenRead(path)) {
        fs.Position = v.MipOffset(0);
        long left = v.MipBytes(0);
        byte[] buf = new byte[65536];
        long seen = 0;
        while (left > 0) {
          int r = fs.Read(buf, 0, (int)Math.Min(buf.Length, left));
          if (r <= 0) break;
          // seen keeps the position counted from the start of the mip, so the pixel alignment
          // holds across buffer reads; any alpha other than 255 counts as used.
          for (int i = 0; i < r; i++) if ((seen + i) % 4 == first && buf[i] != 255) return true;
          seen += r; left -= r;
        }
      }
      return false;
    }

    //bytes the whole file would take up in the given format with the top levels removed
    public long SizeAs(int levels, int format) {
      long slices = (long)Frames * Faces * Depth;
      // Without mipmaps the output holds only the one shrunk image per slice; the header up to
      // HiResOffset is kept as it is.
      if (Single) return HiResOffset + BytesFor(format, Width >> levels, Height >> levels) * slices;
      long size = HiResOffset;
      for (int m = levels; m < MipCount; m++) size += BytesFor(format, Width >> m, Height >> m) * slices;
      return size;
    }

    //formats we can resize: the convertible ones plus DXT1/DXT5
    public static bool CanResize(int f) { return IsConvertible(f) || f == 13 || f == 15; }

    //RGBA8888 back into one of the uncompressed save formats
    static void FromRgba(byte[] src, int fmt, int pixels, byte[] dst, long off) {
      for (int i = 0; i < pixels; i++) {
        int s = i * 4;
        byte r = src[s], g = src[s+1], b = src[s+2], a = src[s+3];
        switch (fmt) {
          case 0: { long o = off + i * 4L; dst[o] = r; dst[o+1] = g; dst[o+2] = b; dst[o+3] = a; break; }
          case 1: { long o = off + i * 4L; dst[o] = a; dst[o+1] = b; dst[o+2] = g; dst[o+3] = r; break; }
          case 2: { long o = off + i * 3L; dst[o] = r; dst[o+1] = g; dst[o+2] = b; break; }
          case 3: { long o = off + i * 3L; dst[o] = b; dst[o+1] = g; dst[o+2] = r; break; }
          case 12: { long o = off + i * 4L; dst[o] = b; dst[o+1] = g; dst[o+2] = r; dst[o+3] = a; break; }
          default: { long o = off + i * 4L; dst[o] = b; dst[o+1] = g; dst[o+2] = r; dst[o+3] = 255; break; }
        }
      }
    }
    //RGBA8888 image out of one of the save formats (converting DXT ones through the block codec)
    internal static byte[] Pixels(byte[] data, long off, int fmt, int w, int h) {
      if (fmt == 13 || fmt == 15) return Dxt.Decode(data, (int)off, w, h, fmt == 15);
      byte[] p = new byte[(long)w * h * 4];
      ToRgba(data, off, fmt, w * h, p);
      return p;
    }

    //shrinks an RGBA8888 image with a box filter; for a normal map the averaged normal is scaled back to unit length
    public static byte[] Downscale(byte[] rgba, int w, int h, int dw, int dh, bool normal) {
      // The same array is returned, not a copy.
      if (dw == w && dh == h) return rgba;
      byte[] o = new byte[(long)dw * dh * 4];
      for (int dy = 0; dy < dh; dy++) {
        // Each output row averages a band of source rows, with at least one; for h=512 and dh=128,
        // row 1 covers rows 4..7.
        int y0 = (int)((long)dy * h / dh), y1 = Math.Max(y0 + 1, (int)((long)(dy + 1) * h / dh));
        for (int dx = 0; dx < dw; dx++) {
          int x0 = (int)((long)dx * w / dw), x1 = Math.Max(x0 + 1, (int)((long)(dx + 1) * w / dw));
          long r = 0, g = 0, b = 0, a = 0;
          for (int y = y0; y < y1; y++) {
            long s = ((long)y * w + x0) * 4;
            for (int x = x0; x < x1; x++, s += 4) {
              r += rgba[s]; g += rgba[s+1]; b += rgba[s+2]; a += rgba[s+3];
            }
          }
          long count = (long)(y1 - y0) * (x1 - x0);
          long at = ((long)dy * dw + dx) * 4;
          if (normal) {
            //map the averaged channels back to -1..1 and measure the length of the resulting direction
            double x = r / (count * 127.5) - 1.0, y = g / (count * 127.5) - 1.0, z = b / (count * 127.5) - 1.0;
            double len = Math.Sqrt(x * x + y * y + z * z);
            //when the normals mostly cancel out, keep the plain average instead
            if (len > 0.25) {
              // The result is scaled back up by count so the shared rounding division below
              // handles both paths.
              r = (long)Math.Round((x / len + 1.0) * 127.5 * count);
              g = (long)Math.Round((y / len + 1.0) * 127.5 * count);
              b = (long)Math.Round((z / len + 1.0) * 127.5 * count);
            }
          }
          // Adding count/2 rounds to the nearest value, and Min keeps the result within a byte.
          o[at] = (byte)Math.Min(255, (r + count / 2) / count);
          o[at+1] = (byte)Math.Min(255, (g + count / 2) / count);
          o[at+2] = (byte)Math.Min(255, (b + count / 2) / count);
          o[at+3] = (byte)Math.Min(255, (a + count / 2) / count);
        }
      }
      return o;
    }

    //scales a VTF without mipmaps down by the given number of halvings, optionally storing it as DXT1/DXT5
    public static byte[] Resize(byte[] data, int levels, int format, bool perceptual, bool normal) {
      VtfInfo v = Read(data, data.Length);
      if (v.Problem != null) throw new InvalidDataException(v.Problem);
      if (!v.Single) throw new InvalidDataException("it has mipmaps");
      if (levels < 0 || levels >= v.Sizes) throw new InvalidDataException("can't be made that small");
      bool block = format == 13 || format == 15;
      // The format can only change from an uncompressed convertible one to DXT1 or DXT5.
      if (format != v.Format && !(block && IsConvertible(v.Format)))
        throw new InvalidDataException("can't store " + FormatName(v.Format) + " as " + FormatName(format));

      // Nothing changes, so the input array itself is returned.
      if (levels == 0 && format == v.Format) return data;
      int w = Math.Max(1, v.Width >> levels);
      int h = Math.Max(1, v.Height >> levels);
      int slices = v.Frames * v.Faces * v.Depth;
      byte[] o = new byte[v.SizeAs(levels, format)];
      // The whole header, resource list included, is kept; resource offsets stay valid because all
      // of them come before the image.
      Buffer.BlockCopy(data, 0, o, 0, (int)v.HiResOffset);
      BitConverter.GetBytes((ushort)w).CopyTo(o, 16);
      BitConverter.GetBytes((ushort)h).CopyTo(o, 18);
      // Width, height and format sit at offsets 16, 18 and 52; the mip count stays 1.
      BitConverter.GetBytes(format).CopyTo(o, 52);

      //one image per frame/face, each scaled straight down to the new size
      long src = v.HiResOffset, outOff = v.HiResOffset;
      long srcStride = BytesFor(v.Format, v.Width, v.Height);
      long outStride = BytesFor(format, w, h);
      for (int s = 0; s < slices; s++) {
        // Every slice is scaled straight from the full size to the target in one box filter, not
        // by repeated halving.
        byte[] rgba = Downscale(Pixels(data, src, v.Format, v.Width, v.Height), v.Width, v.Height, w, h, normal);
        if (block) {
          byte[] bytes = Dxt.Encode(rgba, w, h, format == 15, perceptual);
          Buffer.BlockCopy(bytes, 0, o, (int)outOff, bytes.Length);
        }
        else FromRgba(rgba, format, w * h, o, outOff);
        src += srcStride;
        outOff += outStride;
      }
      if (outOff != o.Length) throw new InvalidDataException("scaled texture came out the wrong size");

      // Re-reading the result checks that the new header and length agree.
      VtfInfo check = Read(o, o.Length);
      if (check.Problem != null) throw new InvalidDataException("scaled texture failed check: " + check.Problem);
      return o;
    }

    //makes a DXT1 (or DXT5) VTF, optionally with the top mip levels removed too
    //data is the whole file
    public static byte[] ConvertToDxt(byte[] data, int dropLevels, bool dxt5, bool perceptual) {
      VtfInfo v = Read(data, data.Length);
      if (v.Problem != null) throw new InvalidDataException(v.Problem);
      if (!IsConvertible(v.Format)) throw new InvalidDataException("can't convert " + FormatName(v.Format));
      // At least one mip level must remain.
      if (dropLevels < 0 || dropLevels >= v.MipCount) throw new InvalidDataException("not enough mip levels");

      int fmt = dxt5 ? 15 : 13;
      int slices = v.Frames * v.Faces * v.Depth;
      byte[] o = new byte[v.SizeAs(dropLevels, fmt)];
      Buffer.BlockCopy(data, 0, o, 0, (int)v.HiResOffset);
      BitConverter.GetBytes((ushort)Math.Max(1, v.Width >> dropLevels)).CopyTo(o, 16);
      BitConverter.GetBytes((ushort)Math.Max(1, v.Height >> dropLevels)).CopyTo(o, 18);
      BitConverter.GetBytes(fmt).CopyTo(o, 52);
      o[56] = (byte)(v.MipCount - dropLevels);

      long pos = v.HiResOffset;
      // Levels are written smallest first to match the file order, and each level's frames and
      // faces follow each other contiguously.
      for (int level = v.MipCount - 1; level >= dropLevels; level--) {
        int w = Math.Max(1, v.Width >> level), h = Math.Max(1, v.Height >> level);
        long stride = BytesFor(v.Format, w, h);
        long off = v.MipOffset(level);
        // The buffer is reused for every slice of a level, since ToRgba overwrites every pixel.
        byte[] rgba = new byte[w * h * 4];
        for (int s = 0; s < slices; s++) {
          ToRgba(data, off + s * stride, v.Format, w * h, rgba);
          byte[] bytes = Dxt.Encode(rgba, w, h, dxt5, perceptual);
          Buffer.BlockCopy(bytes, 0, o, (int)pos, bytes.Length);
          pos += bytes.Length;
        }
      }
      if (pos != o.Length) throw new InvalidDataException("converted texture came out the wrong size");

      VtfInfo check = Read(o, o.Length);
      if (check.Problem != null) throw new InvalidDataException("converted texture failed check: " + check.Problem);
      return o;
    }

    //makes a copy with the top mip levels removed; the rest stays in the same format
    public static byte[] DropTopMips(byte[] data, int levels) {
      VtfInfo v = Read(data, data.Length);
      if (v.Problem != null) throw new InvalidDataException(v.Problem);
      // This returns the input array itself.
      if (levels <= 0) return data;
      if (levels >= v.MipCount) throw new InvalidDataException("not enough mip levels");

      long topBytes = 0;
      // The top levels are the largest ones and are stored last, so removing them just cuts the
      // file short by their combined size.
      for (int i = 0; i < levels; i++) topBytes += v.MipBytes(i);
      byte[] o = new byte[data.Length - topBytes];
      Buffer.BlockCopy(data, 0, o, 0, o.Length);
      BitConverter.GetBytes((ushort)Math.Max(1, v.Width >> levels)).CopyTo(o, 16);
      BitConverter.GetBytes((ushort)Math.Max(1, v.Height >> levels)).CopyTo(o, 18);
      o[56] = (byte)(v.MipCount - levels);

      VtfInfo check = Read(o, o.Length);
      if (check.Problem != null) throw new InvalidDataException("shrunk texture failed check: " + check.Problem);
      return o;
    }
  }
}
