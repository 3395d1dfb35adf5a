using System;
using UnityEngine;

namespace MW2.Formats
{
	/// <summary>
	/// .CEL terrain tile: 4-byte header (u16 width, u16 height) followed by
	/// width*height one-byte indices into the owning terrain pack's palette,
	/// with index 0 drawn as transparent by default. A tile may instead begin
	/// with a "1.22" header that carries its own colour table.
	/// </summary>
	public sealed class Cel
	{
		/// <summary>Kind from the "1.22" header; -1 for plain tiles.</summary>
		public int Kind = -1;
		public int Width, Height;
		public bool HasOwnColors;
		public byte[] Indices;
		public Color32[] Colors;

		/// <summary>True when the tile has its own colours and some pixel uses a
		/// missing or not fully opaque colour.</summary>
		public bool HasTransparency
		{
			get
			{
				if (!HasOwnColors) return false;
				foreach (var i in Indices)
					if (i >= Colors.Length || Colors[i].a < 255) return true;
				return false;
			}
		}

		public static Cel Decode(byte[] data)
		{
			var cel = new Cel();
			int indicesAt;
			// "1.22" magic + kind (u16) + width + height + colour count,
			// then count * 4 bytes of (blue, green, red, opacity) quads.
			if (data.Length >= 12 && data[0] == '1' && data[1] == '.' && data[2] == '2' && data[3] == '2')
			{
				cel.HasOwnColors = true;
				cel.Kind = BitConverter.ToUInt16(data, 4);
				cel.Width = BitConverter.ToUInt16(data, 6);
				cel.Height = BitConverter.ToUInt16(data, 8);
				int n = BitConverter.ToUInt16(data, 10);
				cel.Colors = new Color32[n];
				for (int i = 0; i < n; i++)
				{
					int o = 12 + i * 4;
					// Alpha is 0xFF minus the fourth byte; kind 0 is always opaque.
					byte a = cel.Kind == 0 ? (byte)0xFF : (byte)(0xFF - data[o + 3]);
					// Color32 takes red first, so the stored (blue, green, red) bytes are reversed
					// here.
					cel.Colors[i] = new Color32(data[o + 2], data[o + 1], data[o], a);
				}
				// Indices start after the colour table. For example, 16 colours put them at 76.
				indicesAt = 12 + n * 4;
			}
			else
			{
				cel.Width = BitConverter.ToUInt16(data, 0);
				cel.Height = BitConverter.ToUInt16(data, 2);
				indicesAt = 4;
			}
			// Width × height index bytes must follow the header, or BlockCopy throws.
			cel.Indices = new byte[cel.Width * cel.Height];
			Buffer.BlockCopy(data, indicesAt, cel.Indices, 0, cel.Indices.Length);
			return cel;
		}

		/// <summary>
		/// Single-channel (R8) texture of the raw indices, row 0 at the bottom.
		/// </summary>
		public Texture2D ToIndexTexture(string name)
		{
			// The linear flag and point filtering keep the index values from being
			// colour-converted or blended.
			var tex = new Texture2D(Width, Height, TextureFormat.R8, false, true)
			{
				name = name, filterMode = FilterMode.Point,
			};
			var bytes = new byte[Width * Height];
			for (int row = 0; row < Height; row++)
				Buffer.BlockCopy(Indices, row * Width, bytes, (Height - 1 - row) * Width, Width);
			tex.SetPixelData(bytes, 0);
			tex.Apply();
			return tex;
		}

		public Texture2D ToTexture(Color32[] palette, string name, int transparentIndex = 0)
		{
			var tex = new Texture2D(Width, Height, TextureFormat.RGBA32, false)
			{
				name = name, filterMode = FilterMode.Bilinear,
			};

			var pixels = new Color32[Width * Height];
			for (int row = 0; row < Height; row++)
			{
				for (int col = 0; col < Width; col++)
				{
					byte idx = Indices[row * Width + col];
					Color32 c;
					if (HasOwnColors)
						c = idx < Colors.Length ? Colors[idx] : new Color32(0, 0, 0, 0);
					else
						c = idx == transparentIndex ? new Color32(0, 0, 0, 0) : palette[idx];
					// CEL rows are stored top-first; Unity textures are bottom-first.
					pixels[(Height - 1 - row) * Width + col] = c;
				}
			}
			tex.SetPixels32(pixels);
			tex.Apply();
			return tex;
		}
	}
}
