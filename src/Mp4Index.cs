/*
 * Scans an MP4's top-level boxes, loads the moov box, and turns each track's sample tables into
 * two per-second arrays of file offsets. Build walks the file, returns null on fragmented or
 * malformed layouts, and hands moov to ParseMoov. ParseMoov reads every trak through ParseTrak,
 * Children and Find, then WalkSamples maps each sample's offset and size to the second its decode
 * time falls in. EndBy is the running maximum of those ends, and StartAt reaches back to the
 * preceding keyframe of the first video track. Start, End and PlayableUntil answer queries against
 * the finished arrays.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace LethalTV
{
    /// <summary>
    /// Builds a per-second timeline for a non-fragmented MP4 by reading its sample tables.
    /// EndBy[s] is the largest file offset read by any sample that starts at or before second s,
    /// so a download that has reached EndBy[s] holds everything the first s+1 seconds need.
    /// </summary>
    internal sealed class Mp4Index
    {
        /// <summary>
        /// Largest moov box read into memory, 64 MiB; a bigger one makes Build return null.
        /// </summary>
        const long MaxMoovBytes = 64 << 20;
        /// <summary>Top-level boxes in file order as start/end offsets; for `mdat` only its header is covered.</summary>
        public readonly List<KeyValuePair<long, long>> Header = new List<KeyValuePair<long, long>>();
        /// <summary>
        /// File length when indexed; samples reaching past it fail WalkSamples, and it seeds the
        /// suffix minimum behind StartAt.
        /// </summary>
        public long FileSize;
        /// <summary>
        /// Longest track length in seconds, from its summed stts entries.
        /// </summary>
        public double Duration;
        /// <summary>Lowest file offset playback from each second needs, reaching back before its preceding keyframe.</summary>
        public long[] StartAt;
        /// <summary>
        /// Non-decreasing by construction, since each entry is a running maximum of per-second
        /// sample ends.
        /// </summary>
        public long[] EndBy;

        /// <summary>
        /// Holds ceil(Duration)+1 entries; 10.2 s gives 12.
        /// </summary>
        public int Seconds => EndBy.Length;
        /// <summary>
        /// Times are floored to a whole second and clamped into range, so negative or past-end
        /// times read the first or last entry.
        /// </summary>
        public long Start(double t) { return StartAt[Clamp((int)Math.Floor(t))]; }
        public long End(double t) { return EndBy[Clamp((int)Math.Floor(t))]; }

        /// <summary>Whole seconds whose data sits wholly below end; binary search since EndBy only grows.</summary>
        public double PlayableUntil(long end)
        {
            // Finds the last second whose EndBy is at or below end and returns one more; EndBy
            // {100, 500, 900} with end 600 gives 2, and an end below 100 gives 0.
            int lo = 0, hi = Seconds - 1, found = -1;
            while (lo <= hi)
            {
                int mid = (lo + hi) / 2;
                if (EndBy[mid] <= end) { found = mid; lo = mid + 1; }
                else hi = mid - 1;
            }
            return found + 1;
        }

        int Clamp(int s) { return s < 0 ? 0 : s >= EndBy.Length ? EndBy.Length - 1 : s; }

        /// <summary>
        /// Returns null for anything it cannot index: a truncated or inconsistent box, a moof box,
        /// no moov or no mdat, or a moov that fails to parse. ReadWrite sharing lets it open a file
        /// that is still open for writing elsewhere.
        /// </summary>
        public static Mp4Index Build(string path)
        {
            using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 16);
            long fileSize = f.Length;
            var ix = new Mp4Index { FileSize = fileSize };

            byte[] moov = null;
            bool hasMdat = false;
            long p = 0;
            // Holds the 8-byte header, then the 64-bit size that follows it when size is 1.
            var box = new byte[16];
            while (p + 8 <= fileSize)
            {
                f.Position = p;
                if (ReadFully(f, box, 8) < 8) return null;
                // Box size is big-endian and includes the header; 1 means a 64-bit size follows, 0
                // means the box runs to end of file.
                long size = U32(box, 0);
                string type = Encoding.ASCII.GetString(box, 4, 4);
                int header = 8;
                if (size == 1)
                {
                    if (ReadFully(f, box, 8) < 8) return null;
                    size = (long)U64(box, 0);
                    header = 16;
                }
                else if (size == 0) size = fileSize - p;
                // A size smaller than its own header or reaching past the file end makes the file
                // unindexable.
                if (size < header || p + size > fileSize) return null;

                if (type == "mdat") hasMdat = true;
                else if (type == "moof") return null; // already fragmented
                else if (type == "moov")
                {
                    if (size > MaxMoovBytes) return null;
                    moov = new byte[size - header];
                    f.Position = p + header;
                    if (ReadFully(f, moov, moov.Length) < moov.Length) return null;
                }
                // An mdat at offset 32 with an 8-byte header is recorded as 32..40.
                ix.Header.Add(new KeyValuePair<long, long>(p, p + (type == "mdat" ? header : size)));
                p += size;
            }
            if (moov == null || !hasMdat) return null;
            return ix.ParseMoov(moov) ? ix : null;
        }

        /// <summary>
        /// Raw sample tables of one trak; sample numbers in Sync and chunk numbers in StscFirst are
        /// 1-based, as stored in the file.
        /// </summary>
        sealed class Track
        {
            public bool Video;
            public uint Timescale;
            public uint[] SttsCount, SttsDelta, Sync;
            public uint[] StscFirst, StscPer, Sizes;
            public long[] ChunkOffsets;
            public uint FixedSize;
            public long SampleCount;
        }

        /// <summary>
        /// Fails on an mvex box, on any trak ParseTrak rejects, when no track has samples, or when
        /// the duration falls outside (0, 86400] seconds; tracks with zero samples are dropped.
        /// </summary>
        bool ParseMoov(byte[] moov)
        {
            var tracks = new List<Track>();
            foreach (var b in Children(moov, 0, moov.Length))
            {
                if (b.Type == "mvex") return false; // movie fragments, not a flat file
                if (b.Type != "trak") continue;
                var t = ParseTrak(moov, b.Start, b.End);
                if (t == null) return false;
                if (t.SampleCount > 0) tracks.Add(t);
            }
            if (tracks.Count == 0) return false;

            foreach (var t in tracks)
            {
                double d = 0;
                for (int i = 0; i < t.SttsCount.Length; i++) d += (double)t.SttsCount[i] * t.SttsDelta[i];
                // 300 samples with delta 1001 at timescale 30000 give 10.01 s.
                Duration = Math.Max(Duration, d / t.Timescale);
            }
            if (Duration <= 0 || Duration > 86400) return false;
            // One extra slot past the ceiling; 10.01 s gives 12 seconds.
            int seconds = (int)Math.Ceiling(Duration) + 1;

            var maxEnd = new long[seconds]; // per second, across all tracks
            // Lowest sample offset per second across tracks; long.MaxValue marks a second no
            // sample starts in.
            var minOff = new long[seconds];
            for (int i = 0; i < seconds; i++) minOff[i] = long.MaxValue;
            var syncTimes = new List<double>();
            // Only the first video track collects keyframe times; audio and later video tracks
            // pass null.
            bool firstVideo = false;
            foreach (var t in tracks)
            {
                bool keep = t.Video && !firstVideo;
                firstVideo |= t.Video;
                if (!WalkSamples(t, seconds, maxEnd, minOff, keep ? syncTimes : null)) return false;
            }

            EndBy = new long[seconds];
            long running = 0;
            for (int s = 0; s < seconds; s++)
            {
                // The running maximum keeps EndBy non-decreasing even when a later second's
                // samples end lower in the file; maxEnd {500, 300, 900} becomes {500, 500, 900}.
                running = Math.Max(running, maxEnd[s]);
                EndBy[s] = running;
            }

            // How far back a second's samples say its decode chain reaches: that second's own data, and
            // every second back to the previous one the first video track marks a random-access point in.
            var lowAt = new long[seconds + 1];
            // lowAt[s] is the smallest offset needed by any second from s onward; the extra slot
            // at index seconds seeds the suffix minimum with FileSize.
            lowAt[seconds] = FileSize;
            // minOff {100, 400, 250} gives lowAt {100, 250, 250, FileSize}.
            for (int s = seconds - 1; s >= 0; s--) lowAt[s] = Math.Min(lowAt[s + 1], minOff[s]);
            StartAt = new long[seconds];
            int sync = 0;
            for (int s = 0; s < seconds; s++)
            {
                while (sync + 1 < syncTimes.Count && syncTimes[sync + 1] <= s) sync++;
                // With no keyframe list each second stands as its own keyframe; when the first
                // keyframe lies after s, the chain is taken from time 0.
                double keyAt = syncTimes.Count == 0 ? s : syncTimes[sync] <= s ? syncTimes[sync] : 0;
                // One second before the keyframe's second, floored at 0; a keyframe at 4.2 s gives
                // back = 3.
                int back = Math.Max(0, (int)Math.Floor(keyAt) - 1);
                // Second 6 with a keyframe at 4.2 s takes lowAt[3], capped at EndBy[6] so StartAt
                // never exceeds EndBy.
                StartAt[s] = Math.Min(lowAt[back], EndBy[s]);
            }
            return true;
        }

        /// <summary>
        /// Walks chunks in order, gives each chunk's samples consecutive offsets from its chunk
        /// offset, and advances decode time through stts; each sample updates maxEnd and minOff of
        /// the second its time falls in, clamped to the last slot. Returns false when a sample lies
        /// outside the file, stts runs out, or the chunks hold fewer samples than SampleCount.
        /// </summary>
        bool WalkSamples(Track t, int seconds, long[] maxEnd, long[] minOff, List<double> keyframes)
        {
            long sample = 0;
            int stts = 0;
            uint sttsLeft = t.SttsCount.Length > 0 ? t.SttsCount[0] : 0;
            long pts = 0;
            int keyIdx = 0, stsc = 0;

            for (long chunk = 1; chunk <= t.ChunkOffsets.Length && sample < t.SampleCount; chunk++)
            {
                while (stsc + 1 < t.StscFirst.Length && t.StscFirst[stsc + 1] <= chunk) stsc++;
                long off = t.ChunkOffsets[chunk - 1];
                uint n = t.StscPer[stsc];
                for (uint i = 0; i < n && sample < t.SampleCount; i++, sample++)
                {
                    // Sizes holds per-sample sizes; when it is null every sample has FixedSize
                    // bytes.
                    long sz = t.Sizes != null ? t.Sizes[sample] : t.FixedSize;
                    if (off < 0 || off + sz > FileSize) return false;
                    // Skips stts entries with a zero count; running out of entries fails the walk.
                    while (sttsLeft == 0)
                    {
                        if (++stts >= t.SttsCount.Length) return false;
                        sttsLeft = t.SttsCount[stts];
                    }
                    double time = (double)pts / t.Timescale;
                    // pts 45045 at timescale 30000 is 1.5015 s, slot 1.
                    int s = Math.Min(seconds - 1, Math.Max(0, (int)Math.Floor(time)));
                    if (off + sz > maxEnd[s]) maxEnd[s] = off + sz;
                    if (off < minOff[s]) minOff[s] = off;
                    if (keyframes != null)
                    {
                        // Without an stss box every sample is a sync sample.
                        if (t.Sync == null) keyframes.Add(time);
                        else
                        {
                            while (keyIdx < t.Sync.Length && t.Sync[keyIdx] < sample + 1) keyIdx++;
                            // Sync is sorted and 1-based, so keyIdx only moves forward past
                            // numbers below sample+1, and an exact match marks this sample a
                            // keyframe.
                            if (keyIdx < t.Sync.Length && t.Sync[keyIdx] == sample + 1) keyframes.Add(time);
                        }
                    }
                    pts += t.SttsDelta[stts];
                    sttsLeft--;
                    off += sz;
                }
            }
            // Fewer samples than stsz declares means the chunk tables ran out first.
            return sample == t.SampleCount;
        }

        /// <summary>
        /// Reads timescale and handler from mdia, then the sample tables from mdia/minf/stbl,
        /// checking each table's count against its box size through Fits before allocating. Returns
        /// null for a zero timescale, missing boxes, or a non-empty track lacking stts, stsc or
        /// chunk offsets.
        /// </summary>
        static Track ParseTrak(byte[] d, int start, int end)
        {
            var t = new Track();
            var mdia = Find(d, start, end, "mdia");
            if (mdia == null) return null;
            foreach (var b in Children(d, mdia.Value.Start, mdia.Value.End))
            {
                if (b.Type == "mdhd")
                {
                    int p = b.Start; byte ver = d[p];
                    // Version 1 uses 64-bit creation and modification times, which puts the
                    // timescale at offset 20 after version/flags instead of 12.
                    t.Timescale = ver == 1 ? U32(d, p + 4 + 16) : U32(d, p + 4 + 8);
                }
                else if (b.Type == "hdlr")
                {
                    // The handler type sits after version/flags and a 4-byte pre_defined field, at
                    // offset 8.
                    t.Video = Encoding.ASCII.GetString(d, b.Start + 8, 4) == "vide";
                }
            }
            if (t.Timescale == 0) return null;
            var minf = Find(d, mdia.Value.Start, mdia.Value.End, "minf");
            var stbl = minf != null ? Find(d, minf.Value.Start, minf.Value.End, "stbl") : null;
            if (stbl == null) return null;

            foreach (var b in Children(d, stbl.Value.Start, stbl.Value.End))
            {
                // Skips the 4-byte version/flags field that every table box starts with.
                int p = b.Start + 4; // version+flags
                switch (b.Type)
                {
                    case "stts":
                    {
                        uint n = U32(d, p);
                        // The 8-byte fixed part is version/flags plus the 4-byte entry count.
                        if (!Fits(b, 8, n, 8)) return null;
                        t.SttsCount = new uint[n]; t.SttsDelta = new uint[n];
                        for (int i = 0; i < n; i++) { t.SttsCount[i] = U32(d, p + 4 + i * 8); t.SttsDelta[i] = U32(d, p + 8 + i * 8); }
                        break;
                    }
                    case "stss":
                    {
                        uint n = U32(d, p);
                        if (!Fits(b, 8, n, 4)) return null;
                        t.Sync = new uint[n];
                        for (int i = 0; i < n; i++) t.Sync[i] = U32(d, p + 4 + i * 4);
                        // Sorted so WalkSamples can match it with a single forward index.
                        Array.Sort(t.Sync);
                        break;
                    }
                    case "stsc":
                    {
                        uint n = U32(d, p);
                        if (!Fits(b, 8, n, 12)) return null;
                        t.StscFirst = new uint[n]; t.StscPer = new uint[n];
                        for (int i = 0; i < n; i++) { t.StscFirst[i] = U32(d, p + 4 + i * 12); t.StscPer[i] = U32(d, p + 8 + i * 12); }
                        break;
                    }
                    case "stsz":
                    {
                        // A nonzero fixed size means no per-sample table follows.
                        t.FixedSize = U32(d, p);
                        t.SampleCount = U32(d, p + 4);
                        if (t.FixedSize == 0)
                        {
                            if (!Fits(b, 12, (uint)t.SampleCount, 4)) return null;
                            t.Sizes = new uint[t.SampleCount];
                            for (long i = 0; i < t.SampleCount; i++) t.Sizes[i] = U32(d, p + 8 + (int)i * 4);
                        }
                        break;
                    }
                    case "stz2":
                    {
                        // field_size is the last byte of the 4-byte reserved field; only 4, 8 and
                        // 16 bits are accepted.
                        int fieldSize = d[p + 3];
                        t.SampleCount = U32(d, p + 4);
                        if (fieldSize != 16 && fieldSize != 8 && fieldSize != 4) return null;
                        // The table length is count*fieldSize/8 rounded up; 5 four-bit entries
                        // need 3 bytes.
                        if (b.End - (p + 8) < (t.SampleCount * fieldSize + 7) / 8) return null;
                        t.Sizes = new uint[t.SampleCount];
                        // Entries are big-endian; 4-bit entries pack two per byte with the even
                        // index in the high nibble.
                        for (long i = 0; i < t.SampleCount; i++)
                        {
                            if (fieldSize == 16) t.Sizes[i] = ((uint)d[p + 8 + i * 2] << 8) | d[p + 9 + i * 2];
                            else if (fieldSize == 8) t.Sizes[i] = d[p + 8 + i];
                            else t.Sizes[i] = (uint)((d[p + 8 + i / 2] >> (i % 2 == 0 ? 4 : 0)) & 0xF);
                        }
                        break;
                    }
                    case "stco":
                    {
                        uint n = U32(d, p);
                        if (!Fits(b, 8, n, 4)) return null;
                        t.ChunkOffsets = new long[n];
                        // stco offsets are 32-bit; co64 below carries 64-bit ones.
                        for (int i = 0; i < n; i++) t.ChunkOffsets[i] = U32(d, p + 4 + i * 4);
                        break;
                    }
                    case "co64":
                    {
                        uint n = U32(d, p);
                        if (!Fits(b, 8, n, 8)) return null;
                        t.ChunkOffsets = new long[n];
                        for (int i = 0; i < n; i++) t.ChunkOffsets[i] = (long)U64(d, p + 4 + i * 8);
                        break;
                    }
                }
            }
            if (t.SampleCount == 0) return t; // an empty track, skipped by the caller
            if (t.SttsCount == null || t.StscFirst == null || t.StscFirst.Length == 0 || t.ChunkOffsets == null) return null;
            return t;
        }

        /// <summary>
        /// Start is the first byte after the header and End is exclusive, both indexes into the
        /// moov array.
        /// </summary>
        struct Box
        {
            public string Type;
            public int Start, End;
        }

        /// <summary>
        /// Yields direct children within [start, end) in order and stops at the first one whose
        /// size is invalid or overruns end; size 0 extends a box to end.
        /// </summary>
        static IEnumerable<Box> Children(byte[] d, int start, int end)
        {
            int p = start;
            while (p + 8 <= end)
            {
                long size = U32(d, p);
                int header = 8;
                if (size == 1)
                {
                    if (p + 16 > end) yield break;
                    size = (long)U64(d, p + 8);
                    header = 16;
                }
                else if (size == 0) size = end - p;
                if (size < header || p + size > end) yield break;
                yield return new Box { Type = Encoding.ASCII.GetString(d, p + 4, 4), Start = p + header, End = (int)(p + size) };
                p += (int)size;
            }
        }

        /// <summary>
        /// First direct child of the given type, or null; nested boxes are not searched.
        /// </summary>
        static Box? Find(byte[] d, int start, int end, string type)
        {
            foreach (var b in Children(d, start, end))
                if (b.Type == type) return b;
            return null;
        }

        /// <summary>Whether a table of `count` entries of `entry` bytes, after `fixedHeader` fields, ends inside the box.</summary>
        static bool Fits(Box box, int fixedHeader, uint count, int entry)
        {
            // long arithmetic keeps a huge count from overflowing; an stco with 100 entries needs
            // 8 + 400 bytes.
            return box.End - box.Start >= fixedHeader + (long)count * entry;
        }

        /// <summary>
        /// Big-endian, the byte order MP4 uses for its integers.
        /// </summary>
        static uint U32(byte[] b, int p) { return ((uint)b[p] << 24) | ((uint)b[p + 1] << 16) | ((uint)b[p + 2] << 8) | b[p + 3]; }
        static ulong U64(byte[] b, int p) { return ((ulong)U32(b, p) << 32) | U32(b, p + 4); }
        static int ReadFully(Stream s, byte[] buffer, int count)
        {
            int total = 0;
            // Loops because Stream.Read can return fewer bytes than asked; returns the short count
            // at end of stream.
            while (total < count) { int n = s.Read(buffer, total, count - total); if (n <= 0) break; total += n; }
            return total;
        }
    }
}
