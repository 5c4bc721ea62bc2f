/*
 * Renders the map camera into a temporary texture of the requested size, reads it back, and writes
 * it as a PNG. It refuses to save when the sampled brightness barely varies. Before rendering, the
 * camera is reframed and the night art, HUD and overlay are refitted to the output size. Whether
 * or not saving fails, the finally block restores the camera target, active texture and aspect,
 * and refits the same objects to the window.
 */
using System;
using System.IO;
using UnityEngine;

namespace Lanravan
{
    /// <summary>Renders the generated map to a PNG file and rejects blank images.</summary>
    public static class MapScreenshot
    {
        public static void Save(Stage0MapPreview preview, string path, int width = 1280, int height = 720)
        {
            Camera camera = preview.MapCamera;
            // The camera target and the active texture are captured so the finally block can
            // restore them; the aspect goes back to following the window there.
            RenderTexture previousTarget = camera.targetTexture;
            RenderTexture previousActive = RenderTexture.active;
            RenderTexture target = RenderTexture.GetTemporary(width, height, 24, RenderTextureFormat.ARGB32);
            Texture2D image = new Texture2D(width, height, TextureFormat.RGB24, false);
            try
            {
                // The aspect is set before FrameCamera so framing uses the output shape, e.g.
                // 1280/720 ≈ 1.78.
                camera.aspect = (float)width / height;
                preview.FrameCamera();
                UnityEngine.Object.FindFirstObjectByType<NightArt>()?.Fit();
                camera.targetTexture = target;
                UnityEngine.Object.FindFirstObjectByType<NightHud>()?.PrepareForRender();
                UnityEngine.Object.FindFirstObjectByType<NightOverlay>()?.Refresh();
                camera.Render();
                // ReadPixels copies from the active render texture, so the target must be made
                // active first.
                RenderTexture.active = target;
                image.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                image.Apply();
                Color32[] pixels = image.GetPixels32();
                // Luma here is r+g+b, ranging from 0 to 765. The step samples about 1024 pixels;
                // for example, 921600 pixels at 1280x720 give a step of 900.
                int minimum = 765, maximum = 0, step = Math.Max(1, pixels.Length / 1024);
                for (int i = 0; i < pixels.Length; i += step)
                {
                    int luma = pixels[i].r + pixels[i].g + pixels[i].b;
                    minimum = Math.Min(minimum, luma);
                    maximum = Math.Max(maximum, luma);
                }
                // A spread under 50 throws before any file is written, and the finally block still
                // restores the camera.
                if (maximum - minimum < 50) throw new Exception("Map screenshot is blank or uniform.");
                string full = Path.GetFullPath(path);
                Directory.CreateDirectory(Path.GetDirectoryName(full));
                File.WriteAllBytes(full, image.EncodeToPNG());
            }
            finally
            {
                camera.targetTexture = previousTarget;
                RenderTexture.active = previousActive;
                camera.ResetAspect();
                preview.FrameCamera();
                UnityEngine.Object.FindFirstObjectByType<NightArt>()?.Fit();
                UnityEngine.Object.FindFirstObjectByType<NightHud>()?.PrepareForRender();
                UnityEngine.Object.FindFirstObjectByType<NightOverlay>()?.Refresh();
                RenderTexture.ReleaseTemporary(target);
                // Destroy is only valid in play mode, so edit-mode calls use DestroyImmediate.
                if (Application.isPlaying) UnityEngine.Object.Destroy(image);
                else UnityEngine.Object.DestroyImmediate(image);
            }
        }
    }
}
