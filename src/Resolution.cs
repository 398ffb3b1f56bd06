/*
 * Draws the player view at the screen's own size times Render scale instead of the game's small
 * render texture. Tick finds the textures the local player's gameplay camera and the spectate
 * camera render into and resizes them in place, so whatever shows them keeps showing them. The
 * first change to a texture records its own size; when HD is no longer wanted (HD resolution
 * off, the Vanilla preset, or the other HD mod present) each recorded texture gets that size back.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace HDRender
{
    internal static class Resolution
    {
        /// <summary>
        /// Each texture this class resized, with the size the game gave it.
        /// </summary>
        private static readonly Dictionary<RenderTexture, (int W, int H)> _orig = new();

        // Short line for the menu's "Now rendering" row, updated by every Tick.
        internal static string Status { get; private set; } = "no player view yet";

        internal static void Tick(bool force)
        {
            RenderSettings e = Plugin.Effective;
            bool hd = !e.IsVanilla && e.HDResolution && !Plugin.OtherHdMod;
            PlayerControllerB local = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController : null;
            RenderTexture view = local != null && local.gameplayCamera != null ? local.gameplayCamera.targetTexture : null;
            RenderTexture spectate = StartOfRound.Instance != null && StartOfRound.Instance.spectateCamera != null
                ? StartOfRound.Instance.spectateCamera.targetTexture : null;
            if (hd)
            {
                // Screen.width is read on every tick, so a window resize is picked up within 0.5 s.
                int w = Mathf.Max(1, Screen.width * e.RenderScale / 100);
                int h = Mathf.Max(1, Screen.height * e.RenderScale / 100);
                Resize(view, w, h, force);
                if (spectate != view) Resize(spectate, w, h, force);
            }
            else if (_orig.Count > 0)
            {
                // Destroyed textures compare equal to null and are only forgotten.
                foreach (var kv in _orig)
                    if (kv.Key != null) Set(kv.Key, kv.Value.W, kv.Value.H);
                _orig.Clear();
                Plugin.Verbose("player view back to the game's render size");
            }
            Status = view == null ? "no player view yet"
                : $"render {view.width}x{view.height} ({(hd ? $"HD, {e.RenderScale}%" : "game")})";
        }

        private static void Resize(RenderTexture t, int w, int h, bool force)
        {
            if (t == null) return;
            if (!_orig.ContainsKey(t)) _orig[t] = (t.width, t.height);
            if (!force && t.width == w && t.height == h) return;
            Set(t, w, h);
            Plugin.Verbose($"player view render size {w}x{h} ({t.name})");
        }

        // A created texture can't change size, so it is released, resized and created again.
        private static void Set(RenderTexture t, int w, int h)
        {
            t.Release();
            t.width = w;
            t.height = h;
            t.Create();
        }
    }
}
