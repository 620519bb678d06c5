/*
 * Makes a new tinted copy of a sprite's pixels. The texture is blitted into a temporary sRGB
 * render texture so it can be read back whether or not the source is readable, and the sprite's
 * sub-rect is copied into a fresh RGBA32 texture. Each pixel is then blended toward the tint,
 * scaled by that pixel's own luminance. The previously active render texture is restored and the
 * temporary released on every exit; any exception logs a warning and yields null.
 */
using UnityEngine;

namespace ValheimArmory
{
    // Colour-tints an icon: per pixel, keep luminance (preserves shading/detail) but
    // mix toward the tint colour. Output texture is always RGBA32.
    internal static class IconTint
    {
        internal static Sprite Tint(Sprite source, Color tint, float strength)
        {
            if (source == null) return null;
            RenderTexture staged = null;
            RenderTexture prev = RenderTexture.active;
            try
            {
                // Blit to a plainly-readable RT first, read it back, then do the per-pixel math.
                Rect rect = source.textureRect;
                // Rounded and clamped to at least 1, so a degenerate textureRect still produces a
                // valid texture.
                int w = Mathf.Max(1, Mathf.RoundToInt(rect.width));
                int h = Mathf.Max(1, Mathf.RoundToInt(rect.height));
                staged = RenderTexture.GetTemporary(source.texture.width, source.texture.height,
                    0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                Graphics.Blit(source.texture, staged);

                RenderTexture.active = staged;
                var outTex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                // ReadPixels reads from RenderTexture.active, so the staged target must be made
                // active first; the rect origin picks the sprite's region out of the full-texture
                // blit.
                outTex.ReadPixels(new Rect(rect.x, rect.y, w, h), 0, 0, false);
                outTex.Apply(false, false);

                Color[] pixels = outTex.GetPixels();
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color p = pixels[i];
                    float lum = p.r * 0.3f + p.g * 0.59f + p.b * 0.11f;              // 0..1, where brightness lives
                    // Example: lum 0 gives shade 0.42, lum 0.5 gives 1.035, lum 1 gives 1.65, so
                    // mid-grey lands near the tint itself; channels above 1 are clamped when
                    // stored in the RGBA32 texture.
                    float shade = Mathf.Lerp(0.42f, 1.65f, lum);                      // luminance re-imprinted on the tint
                    var tinted = new Color(tint.r * shade, tint.g * shade, tint.b * shade, p.a);
                    // Color.Lerp clamps strength to 0..1: 0 keeps the original pixel, 1 gives the
                    // fully tinted one.
                    Color res = Color.Lerp(p, tinted, strength);
                    res.a = p.a;
                    pixels[i] = res;
                }
                outTex.SetPixels(pixels);
                outTex.Apply(false, false);
                outTex.filterMode = source.texture.filterMode;

                // The pivot is converted from pixels to 0..1 fractions of the source rect, as
                // Sprite.Create expects, so the tinted sprite anchors like the original.
                return Sprite.Create(outTex, new Rect(0, 0, w, h),
                    new Vector2(source.pivot.x / source.rect.width, source.pivot.y / source.rect.height),
                    source.pixelsPerUnit);
            }
            catch (System.Exception e)
            {
                CorePlugin.Log.LogWarning("icon tint skipped: " + e.Message);
                return null;
            }
            finally
            {
                RenderTexture.active = prev;
                if (staged != null) RenderTexture.ReleaseTemporary(staged);
            }
        }
    }
}
