using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GModAddonShrinker {
	/// <summary>One mesh of a model: the skin reference deciding its material, and its triangles.</summary>
	public sealed class StudioMesh {
		public int SkinRef;
		public int[] Indices;
	}

	/// <summary>One model inside a bodygroup, with its meshes.</summary>
	public sealed class StudioSubModel {
		public string Name;
		public List<StudioMesh> Meshes = new List<StudioMesh>();
	}

	/// <summary>A bodygroup and the models it can show.</summary>
	public sealed class StudioBodyPart {
		public string Name;
		public List<StudioSubModel> Models = new List<StudioSubModel>();
	}

	/// <summary>
	/// One model, decoded for the previewer: its mesh (triangle vertices), its list
	/// of materials, its bodygroups and its skins.
	///
	/// Three files, because that is how Source stores a model:
	///
	///   .mdl   the bones, materials, skin table, bodygroups and hitboxes
	///   .vvd   the vertices
	///   .vtx   the triangles
	/// </summary>
	public sealed class StudioModel {
		/// <summary>The materials the model's faces point at by number.</summary>
		public List<string> Textures = new List<string>(), CdMaterials = new List<string>();
		/// <summary>
		/// The model's own skins: each one maps a face's material number to a material
		/// index. Skin 0 is the default. A model with no skin table has just one, the
		/// identity — which is what the lookup falls back to.
		/// </summary>
		public List<short[]> Skins = new List<short[]>();
		/// <summary>The model's bodygroups, each with its models and their meshes.</summary>
		public List<StudioBodyPart> BodyParts = new List<StudioBodyPart>();
		/// <summary>
		/// This is never less than 1, because a model with no skin table still has the identity
		/// skin.
		/// </summary>
		public int SkinCount { get { return Math.Max(1, Skins.Count); } }

		/// <summary>Which material a face points at, given the chosen skin. A model with
		/// no skin table returns the face's own number; with skins, face refs go through the table.</summary>
		public int MaterialFor(int skin, int skinRef) {
			if (Skins.Count == 0) return skinRef;
			// An out-of-range skin is clamped. With 3 skins, skin 5 uses skin 2 and skin -1 uses
			// skin 0.
			var s = Skins[Math.Min(Math.Max(skin, 0), Skins.Count - 1)];
			// A face ref outside the row is passed through unchanged.
			return skinRef >= 0 && skinRef < s.Length ? s[skinRef] : skinRef;
		}

		/// <summary>The material paths a texture may live at: under each of the model's
		/// material folders, then the bare name.</summary>
		public List<string> MaterialCandidates(int i) {
			var list = new List<string>();
			var tex = Mdl.Norm(Textures[i]);
			// With no material folders, one empty folder is used, so the bare name is still tried.
			// For example, folder "models/x/" and texture "body" give "models/x/body".
			foreach (var cd in CdMaterials.Count > 0 ? CdMaterials : new List<string> { "" }) {
				var dir = Mdl.Norm(cd);
				var path = ((dir.Length > 0 ? dir.TrimEnd('/') + "/" : "") + tex).Trim('/');
				if (!list.Contains(path)) list.Add(path);
			}
			if (!list.Contains(tex)) list.Add(tex);
			return list;
		}

		/// <summary>Vertex data: x,y,z (Source units), flattened.</summary>
		public float[] Positions, Normals, Uvs;
		/// <summary>The model's hitboxes.</summary>
		public List<StudioHitbox> Hitboxes = new List<StudioHitbox>();
		/// <summary>Why the hitboxes are missing, when their table couldn't be read.</summary>
		public string HitboxError;

		sealed class Reader {
			readonly byte[] d;
			readonly string file;
			public Reader(byte[] data, string name) { d = data; file = name; }
			public int Length { get { return d.Length; } }
			// Every read is checked: a bad file says which file and that it cannot be read.
			void Check(long o, int n) { if (o < 0 || o + n > d.Length) throw Bad("the " + file + " is damaged or in a layout this preview can't read"); }
			/// <summary>
			/// After Check the int cast cannot truncate, because o + n is no more than the array
			/// length.
			/// </summary>
			public int I32(long o) { Check(o, 4); return BitConverter.ToInt32(d, (int)o); }
			public int U16(long o) { Check(o, 2); return BitConverter.ToUInt16(d, (int)o); }
			public short I16(long o) { Check(o, 2); return BitConverter.ToInt16(d, (int)o); }
			public float F32(long o) { Check(o, 4); return BitConverter.ToSingle(d, (int)o); }
			public string Str(long o, int max) {
				// Str never throws: an offset outside the data gives "".
				if (o < 0 || o >= d.Length) return "";
				// The scan stops at a zero byte or after max bytes, whichever comes first.
				var e = (int)o; var lim = (int)Math.Min(d.Length, o + max);
				while (e < lim && d[e] != 0) e++;
				return Encoding.UTF8.GetString(d, (int)o, e - (int)o);
			}
			/// <summary>
			/// Bytes are compared to chars, so only ASCII tags can match.
			/// </summary>
			public bool Tag(string t) { return d.Length >= 4 && d[0] == t[0] && d[1] == t[1] && d[2] == t[2] && d[3] == t[3]; }
		}

		static Exception Bad(string what) { return new InvalidDataException(what); }

		public static StudioModel Read(byte[] mdlBytes, byte[] vvdBytes, byte[] vtxBytes) {
			var mdl = new Reader(mdlBytes, ".mdl");
			if (!mdl.Tag("IDST")) throw Bad("the .mdl isn't a model file");
			int version = mdl.I32(4);

			// Only versions 44 to 49 are accepted.
			if (version < 44 || version > 49)
				throw Bad("the .mdl is version " + version + ", which GMod doesn't use");
			// This value is compared against the .vvd and .vtx headers below.
			int checksum = mdl.I32(8);   // must match the .vvd and .vtx

			var m = new StudioModel();
			int nTex = mdl.I32(204), oTex = mdl.I32(208), nCd = mdl.I32(212), oCd = mdl.I32(216);
			// These caps stop a damaged count from driving huge loops.
			if (nTex < 0 || nTex > 4096 || nCd < 0 || nCd > 512) throw Bad("the .mdl has an impossible material count");
			// Each texture record is 64 bytes, and its name offset is relative to the record's
			// start.
			for (int i = 0; i < nTex; i++) { var rec = oTex + i * 64; m.Textures.Add(mdl.Str(rec + mdl.I32(rec), 260)); }
			// Material-folder offsets, unlike texture names, are absolute within the file.
			for (int i = 0; i < nCd; i++) m.CdMaterials.Add(mdl.Str(mdl.I32(oCd + i * 4), 260));

			// The skin table: numskinfamilies rows of numskinref material numbers.
			int nSkRef = mdl.I32(220), nSkFam = mdl.I32(224), oSkFam = mdl.I32(228);
			if (nSkRef < 0 || nSkRef > 4096 || nSkFam < 0 || nSkFam > 256) throw Bad("the .mdl has an impossible skin table");
			for (int f = 0; f < nSkFam; f++) {
				var row = new short[nSkRef];
				// The table is row by row. With nSkRef 10, skin 1 ref 3 is at oSkFam + 26.
				for (int i = 0; i < nSkRef; i++) row[i] = mdl.I16(oSkFam + (f * nSkRef + i) * 2);
				m.Skins.Add(row);
			}

			// Per bodygroup its models, and each model's meshes with two numbers each: which skin
			// ref decides its material, which vertex its triangles count from.
			int nGroup = mdl.I32(232), oGroup = mdl.I32(236);
			if (nGroup < 0 || nGroup > 256) throw Bad("the .mdl has an impossible bodygroup count");
			var layout = new List<List<MdlModel>>();
			for (int i = 0; i < nGroup; i++) {
				// Each bodygroup record is 16 bytes. Its name and model offsets are relative to
				// the record.
				long g = oGroup + i * 16;
				var part = new StudioBodyPart { Name = mdl.Str(g + mdl.I32(g), 128) };
				int nModels = mdl.I32(g + 4); long oModels = g + mdl.I32(g + 12);
				// A bodygroup with no models is legal; a negative count is damage.
				if (nModels < 0 || nModels > 512) throw Bad("the .mdl has an impossible model count");
				var models = new List<MdlModel>();
				for (int j = 0; j < nModels; j++) {
					long mb = oModels + j * 148;
					// The byte offset is divided by the 48-byte vertex size to give a vertex
					// number; 4800 becomes vertex 100.
					var mdlModel = new MdlModel { Name = mdl.Str(mb, 64), VertexCount = mdl.I32(mb + 80), VertexStart = mdl.I32(mb + 84) / 48 };
					// The mesh array offset is relative to the model record. Each mesh record is
					// 116 bytes.
					long mN = mdl.I32(mb + 72), oMesh = mb + mdl.I32(mb + 76);
					if (mN < 0 || mN > 4096) throw Bad("the .mdl has an impossible mesh count");
					for (int k = 0; k < mN; k++) {
						long mesh = oMesh + k * 116;
						mdlModel.Meshes.Add(new MdlMesh { SkinRef = mdl.I32(mesh), VertexOffset = mdl.I32(mesh + 12) });
					}
					models.Add(mdlModel);
					part.Models.Add(new StudioSubModel { Name = mdlModel.Name });
				}
				layout.Add(models); m.BodyParts.Add(part);
			}

			// Hitboxes are a preview feature: a table that can't be read costs the hitboxes and
			// says why, but not the mesh.
			try { ReadHitboxes(mdl, m); }
			catch (Exception hb) { m.Hitboxes.Clear(); m.HitboxError = hb.Message.TrimEnd('.'); }

			// ---- .vvd: vertices ----
			var vvd = new Reader(vvdBytes, ".vvd");
			if (!vvd.Tag("IDSV")) throw Bad("the .vvd isn't a vertex file");
			// A .vvd from another compile would give mismatched vertices, so it is refused.
			if (vvd.I32(8) != checksum) throw Bad("the .vvd doesn't belong to this .mdl (it's from a different compile of the model)");
			int lodVertices = vvd.I32(16);
			int fixups = vvd.I32(48);
			long fixOff = vvd.I32(52), vertOff = vvd.I32(56);
			var order = new List<int>();
			if (fixups > 0) {
				// With fixups the vertices are gathered range by range, in the fixup table's order.
				for (int i = 0; i < fixups; i++) {
					long f = fixOff + i * 12;
					int lod = vvd.I32(f), start = vvd.I32(f + 4), n = vvd.I32(f + 8);
					// A fixup with a negative first value adds no vertices.
					if (lod < 0) continue;
					for (int k = 0; k < n; k++) order.Add(start + k);
				}
			} else {
				// In file order, which lets the vtx stream refer back into this array by number.
				for (int i = 0; i < lodVertices; i++) order.Add(i);
			}
			int nVert = order.Count;
			m.Positions = new float[nVert * 3]; m.Normals = new float[nVert * 3]; m.Uvs = new float[nVert * 2];
			for (int idx = 0; idx < nVert; idx++) {
				// The 48L keeps the multiply in long. In each 48-byte vertex, the position is at
				// +16, the normal at +28 and the UV at +40.
				long v = vertOff + order[idx] * 48L;
				for (int k = 0; k < 3; k++) {
					m.Positions[idx * 3 + k] = vvd.F32(v + 16 + k * 4);
					m.Normals[idx * 3 + k] = vvd.F32(v + 28 + k * 4);
				}
				m.Uvs[idx * 2] = vvd.F32(v + 40); m.Uvs[idx * 2 + 1] = vvd.F32(v + 44);
			}

			// ---- .dx90.vtx: triangles ----
			// Only version 7 is read.
			var vtx = new Reader(vtxBytes, ".dx90.vtx");
			if (vtx.I32(0) != 7) throw Bad("the .dx90.vtx is version " + vtx.I32(0) + ", which this preview can't read");
			if (vtx.I32(16) != checksum) throw Bad("the .dx90.vtx doesn't belong to this .mdl (it's from a different compile of the model)");
			// Two strip-group record sizes are tried in turn; the first that reads cleanly wins.
			string err = null;
			foreach (int sgSize in new[] { 25, 33 }) {
				// Meshes are cleared before each attempt so that a failed attempt leaves no
				// partial meshes behind.
				foreach (var b in m.BodyParts) foreach (var sm in b.Models) sm.Meshes.Clear();
				err = ReadTriangles(vtx, layout, m, nVert, sgSize);
				if (err == null) break;
			}
			// The error reported is the one from the last size tried.
			if (err != null) throw Bad(err);
			return m;
		}

		sealed class MdlMesh { public int SkinRef, VertexOffset; }
		sealed class MdlModel { public string Name; public int VertexStart, VertexCount; public List<MdlMesh> Meshes = new List<MdlMesh>(); }

		/// <summary>
		/// Read every mesh's triangles into the tree the .mdl laid out. Returns why it could
		/// not, or null. A triangle that names a vertex past the end is refused outright.
		/// </summary>
		static string ReadTriangles(Reader vtx, List<List<MdlModel>> layout, StudioModel m, int vertexCount, int sgSize) {
			try {
				// Bodygroup, model and mesh counts must match the .mdl exactly, or the triangles
				// would be hung on the wrong meshes.
				if (vtx.I32(28) != layout.Count) return "the .dx90.vtx has " + vtx.I32(28) + " bodygroups but the .mdl has " + layout.Count;
				long partArr = vtx.I32(32);
				for (int b = 0; b < layout.Count; b++) {
					long p = partArr + b * 8;
					int pn = vtx.I32(p);
					if (pn != layout[b].Count) return "the .dx90.vtx and .mdl don't agree on the models in a bodygroup";
					long mArr = p + vtx.I32(p + 4);
					for (int j = 0; j < pn; j++) {
						var model = layout[b][j];
						long e = mArr + j * 8;
						// A model with no detail level is accepted only when the .mdl gives it no
						// meshes.
						if (vtx.I32(e) < 1) { if (model.Meshes.Count == 0) continue; return "the .dx90.vtx has no detail level for a model"; }
						long lod = e + vtx.I32(e + 4);
						int nMeshes = vtx.I32(lod);
						if (nMeshes != model.Meshes.Count) return "the .dx90.vtx and .mdl don't agree on a model's meshes";
						long msh = lod + vtx.I32(lod + 4);
						for (int k = 0; k < nMeshes; k++) {
							// Mesh headers are 9 bytes apart. The strip-group offset is relative
							// to each header.
							long q = msh + k * 9;
							int sgN = vtx.I32(q);
							long sgOff = q + vtx.I32(q + 4);
							var tris = new List<int>();
							for (int i = 0; i < sgN; i++) {
								long s = sgOff + i * sgSize;
								int nv = vtx.I32(s), ni = vtx.I32(s + 8);
								long vOff = s + vtx.I32(s + 4), iOff = s + vtx.I32(s + 12);
								// The indices are read as a plain triangle list, so their count
								// must be a multiple of 3.
								if (nv < 0 || ni < 0 || ni % 3 != 0) return "a strip group has an impossible size";
								for (int t = 0; t < ni; t++) {
									int vi = vtx.U16(iOff + t * 2);
									if (vi >= nv) return "a triangle points past its strip group";
									// Strip vertices are 9 bytes apart, with the vertex number at
									// +4. For example, start 100, mesh offset 20 and value 5 give
									// vertex 125.
									int value = vtx.U16(vOff + vi * 9 + 4), vert = model.VertexStart + model.Meshes[k].VertexOffset + value;
									if (vert < 0 || vert >= vertexCount) return "a triangle points past the model's vertices";
									tris.Add(vert);
								}
							}
							m.BodyParts[b].Models[j].Meshes.Add(new StudioMesh { SkinRef = model.Meshes[k].SkinRef, Indices = tris.ToArray() });
						}
					}
				}
				return null;
			} catch (InvalidDataException bad) { return bad.Message; }
		}

		/// <summary>
		/// Each hitbox of the first set, with its eight corners in the bone's own
		/// coordinates: the .mdl's mins/maxs taken relative to the bone's position and
		/// through the inverse of the bone's rotation.
		/// </summary>
		static void ReadHitboxes(Reader mdl, StudioModel m) {
			int boneN = mdl.I32(156), boneOff = mdl.I32(160), setN = mdl.I32(172), setOff = mdl.I32(176);
			// No hitbox set means no hitboxes and no error.
			if (setN <= 0) return;
			// Checked rather than clamped: a hitbox bone index past the bone count is refused.
			if (boneN < 0 || boneN > 4096 || setN > 256) throw Bad("the .mdl has an impossible bone or hitbox count");

			// Only the first hitbox set is read.
			long set = setOff;
			int count = mdl.I32(set + 4), first = mdl.I32(set + 8);
			if (count < 0 || count > 4096) throw Bad("the .mdl has an impossible hitbox count");
			for (int i = 0; i < count; i++) {
				// Hitbox records are 68 bytes, starting at an offset relative to the set.
				long hb = set + first + i * 68L;
				int bone = mdl.I32(hb), group = mdl.I32(hb + 4), nameOff = mdl.I32(hb + 32);
				if (bone < 0 || bone >= boneN) throw Bad("a hitbox is on a bone the model doesn't have");
				// Bone records are 216 bytes. From +96 is a 3x4 matrix, row by row, with the
				// position in the fourth column.
				long b = boneOff + bone * 216L;
				var hbx = new StudioHitbox { Group = group, Bone = mdl.Str(b + mdl.I32(b), 128), Name = nameOff > 0 ? mdl.Str(hb + nameOff, 128) : "" };
				var bR = new double[9]; var bP = new double[3];
				for (int r = 0; r < 3; r++) { for (int c = 0; c < 3; c++) bR[r * 3 + c] = mdl.F32(b + 96 + (r * 4 + c) * 4); bP[r] = mdl.F32(b + 96 + (r * 4 + 3) * 4); }

				double det = bR[0] * (bR[4] * bR[8] - bR[5] * bR[7]) - bR[1] * (bR[3] * bR[8] - bR[5] * bR[6]) + bR[2] * (bR[3] * bR[7] - bR[4] * bR[6]);
				// A rotation with a determinant near zero or NaN cannot be inverted, so the bone
				// is refused.
				if (Math.Abs(det) < 1e-9 || double.IsNaN(det)) throw Bad("a bone's pose in the .mdl is broken");
				// This is the inverse from the adjugate divided by the determinant.
				var inverse = new double[] { (bR[4]*bR[8]-bR[5]*bR[7])/det, (bR[2]*bR[7]-bR[1]*bR[8])/det, (bR[1]*bR[5]-bR[2]*bR[4])/det,
					(bR[5]*bR[6]-bR[3]*bR[8])/det, (bR[0]*bR[8]-bR[2]*bR[6])/det, (bR[2]*bR[3]-bR[0]*bR[5])/det,
					(bR[3]*bR[7]-bR[4]*bR[6])/det, (bR[1]*bR[6]-bR[0]*bR[7])/det, (bR[0]*bR[4]-bR[1]*bR[3])/det };

				var lo = new double[3]; var hi = new double[3];
				for (int k = 0; k < 3; k++) { lo[k] = mdl.F32(hb + 8 + k * 4); hi[k] = mdl.F32(hb + 20 + k * 4); }
				hbx.Corners = new float[24];
				// Each corner minus the bone's position, through the inverse rotation, into bone space.
				for (int i8 = 0; i8 < 8; i8++) {
					// Each corner's bits pick the bounds: corner 5 (binary 101) takes maxs on X,
					// mins on Y and maxs on Z.
					double dx = ((i8 & 1) != 0 ? hi[0] : lo[0]) - bP[0], dy = ((i8 & 2) != 0 ? hi[1] : lo[1]) - bP[1], dz = ((i8 & 4) != 0 ? hi[2] : lo[2]) - bP[2];
					for (int r = 0; r < 3; r++) hbx.Corners[i8 * 3 + r] = (float)(inverse[r * 3] * dx + inverse[r * 3 + 1] * dy + inverse[r * 3 + 2] * dz);
				}
				m.Hitboxes.Add(hbx);
			}
		}
	}

	/// <summary>One of a model's hitboxes: which bone it's on, its group (the hitgroup
	/// its damage counts as), its name, and its eight corners in the bone's own
	/// coordinates.</summary>
	public sealed class StudioHitbox {
		public int Group;
		public string Bone, Name;
		/// <summary>The eight corners, 24 floats: bit 0 is mins/maxs on X, bit 1 on Y, bit 2 on Z.</summary>
		public float[] Corners;
	}
}
