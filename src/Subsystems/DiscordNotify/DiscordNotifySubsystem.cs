using System;
using System.Net.Http;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using ServerSync;
using UnityEngine;
using Wonderland.Core;

namespace Wonderland.Subsystems.DiscordNotify
{
    /// <summary>
    /// Discord notices: a death message per death and a message when the world is loaded, posted
    /// to the webhook in DiscordWebhookUrl (empty: off).
    /// </summary>
    public class DiscordNotifySubsystem : IWonderlandSubsystem
    {
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        public string Name => "DiscordNotify";
        public bool IsEnabled => true;

        public void Initialize(ConfigFile config, ConfigSync configSync, Harmony harmony)
        {
            SubsystemRegistry.SafePatch(harmony, typeof(WorldLoadedHook));
        }

        public void OnWorldReady() { }

        /// <summary>The death watch runs with the webhook off too: it also counts deaths for the statistics.</summary>
        public void OnUpdate()
        {
            PlayerLifecycleWatch.OnUpdate(Time.deltaTime);
        }

        public void Shutdown() { }

        public static void AnnounceDeath(string name, string platform)
        {
            Post(name + " (" + platform + ") died.");
        }

        public static void OnWorldLoaded()
        {
            Post("World " + ZNet.instance?.GetWorldName() + " loaded: the server is up.");
        }

        /// <summary>Sends {"content": text} without waiting for the answer; a failure is only logged.</summary>
        private static void Post(string text)
        {
            string url = WonderlandConfig.DiscordWebhookUrl?.Value?.Trim();
            if (string.IsNullOrEmpty(url)) return;
            try
            {
                var body = new StringContent(JsonConvert.SerializeObject(new { content = text }), Encoding.UTF8, "application/json");
                Client.PostAsync(url, body).ContinueWith(task =>
                {
                    if (task.IsFaulted || task.IsCanceled)
                        WonderlandDebug.LogWarning("[Wonderland] Discord post failed: " + (task.Exception?.GetBaseException().Message ?? "timed out"));
                    else
                    {
                        if (!task.Result.IsSuccessStatusCode)
                            WonderlandDebug.LogWarning("[Wonderland] Discord post failed: HTTP " + (int)task.Result.StatusCode);
                        task.Result.Dispose();
                    }
                    body.Dispose();
                });
            }
            catch (Exception ex)
            {
                WonderlandDebug.LogWarning("[Wonderland] Discord post failed: " + ex.Message);
            }
        }
    }
}
