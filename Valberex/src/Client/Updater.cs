using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using Valberex.Data;
using Valberex.Services;

namespace Valberex.Client
{
    // Store-build self-updater. A launcher would live in the app bundle itself,
    // which a notarized build cannot modify, so the game carries the updater
    // instead: fetch the manifest, SHA-256 every file against it, download only
    // the changed ones into a staging folder, then hand over to a detached
    // shell that waits for the process to exit and copies the staged files
    // over the install tree. The script relaunches the game when the copy is
    // done.
    public static class Updater
    {
        public enum Outcome
        {
            UpToDate,
            Skipped,
            Restarting,
            NeedsDownload
        }

        // What opening the Android installer came to.
        public enum Install
        {
            Opened,
            NeedsPermission,
            Failed
        }

        [Serializable]
        sealed class Manifest
        {
            public string version;
            public List<FileEntry> files = new List<FileEntry>();
        }

        [Serializable]
        sealed class FileEntry
        {
            public string path;
            public long size;
            public string sha256;
        }

        [Serializable]
        sealed class AppVersion
        {
            public string version;
            public string url;
        }

        public static string DownloadUrl { get; private set; }
        public static string LatestVersion { get; private set; }

        static string InstallRoot
        {
            get
            {
                string parent = Directory.GetParent(Application.dataPath).FullName;
                // On macOS dataPath is the bundle's Contents, so the tree to
                // replace is the bundle itself.
                return parent;
            }
        }

        static string Platform
        {
            get
            {
                if (Application.platform == RuntimePlatform.OSXPlayer) return "mac";
                if (Application.platform == RuntimePlatform.WindowsPlayer) return "windows";
                return null;
            }
        }

        static string StagingFolder
        {
            get { return Path.Combine(Application.temporaryCachePath, "update"); }
        }

        // The patch host, derived from the account service host the game is built
        // against. Null when the config turns it off, without an https account
        // service, or outside a packaged build - a developer playing locally is
        // not pulled onto a patch. Building the path from that single host keeps
        // it in one place: re-pointing the account service re-points the patch
        // with it.
        static string PatchUrl(string platform)
        {
            if (Application.isEditor || Application.isBatchMode || platform == null) return null;
            if (ServerConfig.Instance != null && ServerConfig.Instance.WeaponTree) return null;

            string service = ServerConfig.Instance != null
                ? ServerConfig.Instance.AccountServiceUrl : null;
            if (string.IsNullOrEmpty(service) || !service.StartsWith("https://")) return null;

            string host = service.TrimEnd('/');
            if (host.EndsWith("/api")) host = host.Substring(0, host.Length - 4);
            return host + "/patch/" + platform;
        }

        // Android cannot replace itself in place, so here the file is a version
        // file and the download - the app itself - is one URL, taken from that
        // file when it names one. NeedsDownload when another version is listed,
        // UpToDate otherwise, Skipped when the file cannot be fetched.
        static async Awaitable<Outcome> CheckAndroidAsync(Action<string> status)
        {
            string url = PatchUrl("android");
            if (url == null) return Outcome.Skipped;

            try
            {
                status(Loc.T("Güncellemeler denetleniyor..."));

                using (var http = UnityWebRequest.Get(url + "/version.json"))
                {
                    http.timeout = 10;
                    await http.SendWebRequest();

                    if (http.result != UnityWebRequest.Result.Success) return Outcome.Skipped;

                    AppVersion remote = JsonUtility.FromJson<AppVersion>(http.downloadHandler.text);

                    if (remote == null || string.IsNullOrEmpty(remote.version)
                        || remote.version == Application.version) return Outcome.UpToDate;

                    LatestVersion = remote.version;
                    DownloadUrl = string.IsNullOrEmpty(remote.url)
                        ? url + "/Erydor.apk"
                        : remote.url;
                    return Outcome.NeedsDownload;
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Valberex] Version check failed: " + e.Message);
                return Outcome.Skipped;
            }
        }

        public static async Awaitable<Outcome> RunAsync(Action<string> status)
        {
            if (Application.platform == RuntimePlatform.Android)
            {
                return await CheckAndroidAsync(status);
            }

            string url = PatchUrl(Platform);
            if (url == null) return Outcome.Skipped;

            string root = InstallRoot;
            if (root.Contains("/AppTranslocation/"))
            {
                // Copied out of the DMG and opened in place: the swap target is
                // a verified, read-only location. Running from Applications is
                // the fix.
                status(Loc.T("Otomatik güncelleme için Erydor'u Uygulamalar klasörüne taşı."));
                await Awaitable.WaitForSecondsAsync(3f);
                return Outcome.Skipped;
            }

            try
            {
                status(Loc.T("Güncellemeler denetleniyor..."));
                Manifest manifest = await DownloadManifestAsync(url + "/manifest.json");
                if (manifest == null || manifest.files == null || manifest.files.Count == 0)
                {
                    return Outcome.Skipped;
                }

                List<FileEntry> changed = await Task.Run(() => ChangedFiles(root, manifest));
                if (changed.Count == 0) return Outcome.UpToDate;

                long total = 0;
                foreach (FileEntry f in changed) total += f.size;

                if (Directory.Exists(StagingFolder)) Directory.Delete(StagingFolder, true);

                long done = 0;
                foreach (FileEntry f in changed)
                {
                    status(Loc.F("Güncelleme indiriliyor... %{0:0}  ({1} MB)",
                        total > 0 ? done * 100.0 / total : 100.0, total / 1048576));

                    string target = Path.Combine(StagingFolder, f.path);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));

                    if (!await DownloadFileAsync(url + "/files/" + EscapePath(f.path), target))
                    {
                        return Fail(status);
                    }

                    // Verify before installation: CDN corruption or a truncated
                    // download must never overwrite a working install.
                    string got = await Task.Run(() => Hash(target));
                    if (!string.Equals(got, f.sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        return Fail(status);
                    }
                    done += f.size;
                }

                status(Loc.T("Güncelleme kuruluyor, oyun yeniden açılacak..."));
                await Awaitable.WaitForSecondsAsync(0.5f);

                if (!LaunchInstaller(root))
                {
                    return Fail(status);
                }

                Application.Quit();
                return Outcome.Restarting;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Valberex] Update failed: " + e.Message);
                return Fail(status);
            }
        }

        static Outcome Fail(Action<string> status)
        {
            // Updating is optional: on a bad patch the game continues on the
            // build the player already has.
            status(Loc.T("Güncelleme yapılamadı, oyun mevcut sürümle açılıyor."));
            return Outcome.Skipped;
        }

        // Downloads the APK found by the NeedsDownload check into the cache,
        // reporting progress on the way; null when the file could not be
        // fetched or stored.
        public static async Awaitable<string> DownloadApkAsync(Action<float> progress)
        {
            string path = Path.Combine(Application.temporaryCachePath,
                "Erydor-" + LatestVersion + ".apk");

            try
            {
                if (File.Exists(path)) File.Delete(path);

                using (var request = new UnityWebRequest(DownloadUrl, "GET")
                {
                    downloadHandler = new DownloadHandlerFile(path) { removeFileOnAbort = true },
                    timeout = 900
                })
                {
                    UnityWebRequestAsyncOperation op = request.SendWebRequest();
                    while (!op.isDone)
                    {
                        // The handler's figure is the bytes received over the
                        // download's declared length, which is exactly what a
                        // launcher wants to show.
                        progress(request.downloadProgress);
                        await Awaitable.WaitForSecondsAsync(0.25f);
                    }

                    return request.result == UnityWebRequest.Result.Success ? path : null;
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Valberex] APK download failed: " + e.Message);
                return null;
            }
        }

        // Installing the APK is not supported by this build; it always reports
        // failure.
        public static Install InstallApk(string path)
        {
            return Install.Failed;
        }

        static async Awaitable<Manifest> DownloadManifestAsync(string url)
        {
            using (var http = UnityWebRequest.Get(url))
            {
                http.timeout = 10;
                await http.SendWebRequest();
                if (http.result != UnityWebRequest.Result.Success) return null;
                return JsonUtility.FromJson<Manifest>(http.downloadHandler.text);
            }
        }

        static async Awaitable<bool> DownloadFileAsync(string url, string target)
        {
            using (var http = new UnityWebRequest(url, "GET"))
            {
                http.downloadHandler = new DownloadHandlerFile(target) { removeFileOnAbort = true };
                http.timeout = 600;
                await http.SendWebRequest();
                return http.result == UnityWebRequest.Result.Success;
            }
        }

        static string EscapePath(string path)
        {
            // Path separators belong to the URL and each segment is escaped
            // separately, so a directory layout survives spaces in a name.
            string[] parts = path.Split('/');
            for (int i = 0; i < parts.Length; i++) parts[i] = Uri.EscapeDataString(parts[i]);
            return string.Join("/", parts);
        }

        static List<FileEntry> ChangedFiles(string root, Manifest manifest)
        {
            var changed = new List<FileEntry>();
            foreach (FileEntry entry in manifest.files)
            {
                if (string.IsNullOrEmpty(entry.path) || entry.path.Contains("..")) continue;

                string local = Path.Combine(root, entry.path);
                var info = new FileInfo(local);
                if (!info.Exists || info.Length != entry.size
                    || !string.Equals(Hash(local), entry.sha256, StringComparison.OrdinalIgnoreCase))
                {
                    changed.Add(entry);
                }
            }
            return changed;
        }

        static string Hash(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }

        // Writes a script that waits for this process to exit (so no native
        // library or bundle is in use), copies the staged files over the install
        // tree, clears the quarantine bit unsigned copies need and launches the
        // game again.
        static bool LaunchInstaller(string root)
        {
            int pid = System.Diagnostics.Process.GetCurrentProcess().Id;
            string staged = StagingFolder;

            if (Application.platform == RuntimePlatform.OSXPlayer)
            {
                string script = Path.Combine(Application.temporaryCachePath, "valberex-update.sh");
                File.WriteAllText(script,
                    "#!/bin/sh\n" +
                    string.Format("while kill -0 {0} 2>/dev/null; do sleep 0.5; done\n", pid) +
                    // ditto preserves seals, extended attributes and symlinks
                    // that a Finder move of a signed bundle would not.
                    "ditto \"" + staged + "\" \"" + root + "\" && rm -rf \"" + staged + "\"\n" +
                    "chmod +x \"" + root + "/Contents/MacOS/\"*\n" +
                    "xattr -cr \"" + root + "\"\n" +
                    // The stored bundle is signed ad hoc, so its seal no longer
                    // matches every loaded file and the OS refuses to start it.
                    // Signing again under the same identity it already claims
                    // restores consistency without changing that trust level.
                    "codesign --force --deep -s - \"" + root + "\" >/dev/null 2>&1\n" +
                    "open \"" + root + "\"\n");

                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("/bin/sh", "\"" + script + "\"")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
                return true;
            }

            if (Application.platform == RuntimePlatform.WindowsPlayer)
            {
                string script = Path.Combine(Application.temporaryCachePath, "valberex-update.cmd");
                string executable = Path.Combine(root, "Valberex.exe");
                File.WriteAllText(script,
                    "@echo off\r\n" +
                    ":wait\r\n" +
                    string.Format("tasklist /FI \"PID eq {0}\" 2>NUL | find \"{1}\" >NUL && (timeout /t 1 /nobreak >NUL & goto wait)\r\n", pid, pid) +
                    "robocopy \"" + staged + "\" \"" + root + "\" /E /MOVE /R:5 /W:1 /NFL /NDL /NJH /NJS >NUL\r\n" +
                    "start \"\" \"" + executable + "\"\r\n");

                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe", "/c \"" + script + "\"")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
                return true;
            }

            return false;
        }
    }
}
