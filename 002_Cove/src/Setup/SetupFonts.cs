/*
 * Loads three embedded fonts into a private collection from pinned byte arrays and creates
 * pixel-sized regular fonts from them by family name. The arrays stay pinned until Dispose, which
 * disposes the collection before freeing the handles. Fonts returned by Create belong to the
 * caller to dispose.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Cove.Setup {
	internal sealed class SetupFonts : IDisposable {
		internal SetupFonts() {
			foreach (string name in new[] { "CoveText", "CoveControl", "CoveDisplay" }) {
				using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("Cove.Setup." + name)) {
					using (BinaryReader reader = new BinaryReader(resource)) {
						byte[] bytes = reader.ReadBytes(checked((int)resource.Length));
						// AddMemoryFont reads through a raw pointer, so the array is pinned and
						// its handle is kept for as long as the collection lives.
						GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
						buffers.Add(handle);
						faces.AddMemoryFont(handle.AddrOfPinnedObject(), bytes.Length);
					}
				}
			}
		}

		internal Font Create(string name, float pixels) {
			using (FontFamily family = new FontFamily(name, faces)) return new Font(family, pixels, FontStyle.Regular, GraphicsUnit.Pixel);
		}

		public void Dispose() {
			faces.Dispose();
			foreach (GCHandle buffer in buffers) buffer.Free();
			buffers.Clear();
		}

		private readonly PrivateFontCollection faces = new PrivateFontCollection();
		private readonly List<GCHandle> buffers = new List<GCHandle>();
	}
}
