/*
 * Caches textures by name. GetOrLoadTexture creates an iTexture on the first request for a name,
 * and on every call asks it to load through OGL while its ID is negative. The mipmap flag
 * therefore counts only on that first request. ReleaseTextures deletes the GL textures but keeps
 * the entries in the registry.
 */
using System.Collections.Generic;
using lorriRo.Data;
using lorriRo.Vision3D;
using OpenTK.Graphics.OpenGL;

internal class Graphics2
{
	private Dictionary<string, iTexture> registry = new Dictionary<string, iTexture>();

	public iTexture GetOrLoadTexture(string name, bool useMipmaps)
	{
		iTexture texture;
		if (!registry.TryGetValue(name, out texture))
		{
			var newTexture = new iTexture();
			newTexture.Name = name;
			newTexture.UseMipmaps = useMipmaps;

			texture = newTexture;
			registry.Add(name, texture);
		}
		texture.EnsureLoaded();
		return texture;
	}

	public void ReleaseTextures()
	{
		foreach (KeyValuePair<string, iTexture> pair in registry)
		{
			iTexture texture = pair.Value;
			if (texture.ID >= 0)
			{
				OGL.DeleteTexture(ref texture.ID);
			}
		}
	}

	public static Graphics2 Instance = new Graphics2();
}

namespace lorriRo.Vision3D
{
	public class iTexture
	{
		public string Name;
		/// <summary>
		/// A negative ID means no GL texture is loaded yet. EnsureLoaded and Font's Render both
		/// test for this.
		/// </summary>
		public int ID = -1;
		public bool UseMipmaps;

		public bool IsDisposed;

		public void EnsureLoaded()
		{
			if (ID < 0)
			{
				ID = OGL.LoadTexture(Name, UseMipmaps);
			}
		}

		public override string ToString()
		{
			return $"Texture {(IsDisposed ? "disposed" : "valid")} {Name}, [ID {ID}]";
		}
	}
}
