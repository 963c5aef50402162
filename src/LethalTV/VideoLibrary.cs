using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using BepInEx;

namespace LethalTV;

// The host's own videos: the files of the video folder that index as flat MP4s, in file name order.
internal static class VideoLibrary
{
    private static readonly string[] Extensions = { ".mp4", ".m4v", ".mov" };
    private static readonly Dictionary<string, VideoEntry> indexed = new Dictionary<string, VideoEntry>(); // by Id, so a file is indexed once
    private static List<VideoEntry> ready = new List<VideoEntry>();

    // Raised on the main thread when the set of Ready videos changes.
    public static event Action Changed;

    public static IReadOnlyList<VideoEntry> Ready => ready;

    public static string Folder
    {
        get
        {
            string folder = Plugin.Cfg?.VideoFolder.Value;
            return string.IsNullOrWhiteSpace(folder)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos, Environment.SpecialFolderOption.DoNotVerify), "LethalTV")
                : folder;
        }
    }

    public static bool IsSupportedExtension(string ext) =>
        ext != null && Extensions.Contains(ext, StringComparer.OrdinalIgnoreCase);

    // Ids are 16 lowercase hex digits, sent with one-byte chars.
    public static bool IsValidId(string id) =>
        id != null && id.Length == 16 && id.All(c => c >= '0' && c <= '9' || c >= 'a' && c <= 'f');

    // The same file gives the same Id on every scan; a changed file gives another.
    private static string MakeId(FileInfo file)
    {
        using var sha = SHA256.Create();
        byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes($"{file.Name}|{file.Length}|{file.LastWriteTimeUtc.Ticks}"));
        return BitConverter.ToString(hash, 0, 8).Replace("-", "").ToLowerInvariant();
    }

    // Indexes off the main thread, so frames aren't held up by large files.
    public static IEnumerator Scan()
    {
        string folder = Folder;
        Task<List<VideoEntry>> task = Task.Run(() => Find(folder));
        while (!task.IsCompleted) yield return null;
        if (task.IsFaulted)
        {
            Plugin.Log.LogError($"Couldn't read the video folder '{folder}': {task.Exception.GetBaseException().Message}");
            yield break;
        }
        if (task.Result.Select(e => e.Id).SequenceEqual(ready.Select(e => e.Id))) yield break;
        ready = task.Result;
        Changed?.Invoke();
    }

    private static List<VideoEntry> Find(string folder)
    {
        var found = new List<VideoEntry>();
        if (!Directory.Exists(folder)) return found;
        foreach (string path in Directory.GetFiles(folder).OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
        {
            if (!IsSupportedExtension(Path.GetExtension(path))) continue;
            var file = new FileInfo(path);
            string id = MakeId(file);
            VideoEntry entry;
            lock (indexed) indexed.TryGetValue(id, out entry);
            if (entry == null)
            {
                Mp4Index index = null;
                try { index = Mp4Index.Build(path); }
                catch (Exception) { }
                if (index == null)
                {
                    Plugin.Log.LogWarning($"Skipping '{file.Name}': not an MP4 that can be streamed (fragmented, or not MP4)");
                    continue;
                }
                entry = new VideoEntry
                {
                    Id = id, Name = Path.GetFileNameWithoutExtension(path), Ext = file.Extension, Path = path,
                    Size = file.Length, Duration = index.Duration, Index = index
                };
                lock (indexed) indexed[id] = entry;
            }
            found.Add(entry);
        }
        return found;
    }

    // Earlier versions kept streamed videos in BepInEx/cache/LethalTV; they're held in memory only now.
    public static void DeleteOldDownloads()
    {
        string dir = Path.Combine(Paths.CachePath, "LethalTV");
        try
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Couldn't delete old downloads in '{dir}': {e.Message}");
        }
    }
}
