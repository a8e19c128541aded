/*
 * Tracks which parts of a cross-stitch pattern are marked done: cell stitches, knots and beads,
 * and stretches of backstitch lines. It also keeps stitch totals and elapsed time for a default
 * counter, for user-added counters and for one counter per calendar day, and stores all of it in a
 * binary .stats file beside the pattern. The constructor reads that file in either of two layouts:
 * version 2, with bit-packed cells and no calendar, or a later version, with a byte per cell plus
 * stored counters and days. It then recomputes the default totals from the loaded hatch maps. The
 * Toggle methods change the maps under dataSem and push each change into the totals through
 * UpdateTotalsByType; they do not save. Commit writes the whole state on a background task, and
 * repeated requests are merged through two flags, each guarded by its own semaphore.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;

namespace Evtelio
{
    /// <summary>
    /// The constructor loads state from the stats file, the Toggle and Test methods work on the
    /// hatch maps, and Commit saves.
    /// </summary>
    public class CSPatternStats
    {
        //
        //  File Parameters
        //
        public const ushort Version = 3;
        /// <summary>
        /// Set once in the constructor to the pattern's file name with ".stats" appended.
        /// </summary>
        private readonly string FileName = "";

        //
        // Totals keys
        //
        private const int UnusedType = 0;
        /// <summary>
        /// These values are the keys of every StatsCounter.Totals dictionary. UpdateTotalsByType
        /// indexes Totals with an item type cast to int, so item type values must coincide with
        /// these keys.
        /// </summary>
        private const int FullType = 1;
        private const int HalfType = 2;
        private const int QuarterType = 4;
        private const int ThreeQuarterType = 8;
        private const int PetitType = 16;
        private const int FrenchKnotType = 32;
        private const int BackstitchType = 64;
        private const int BeadType = 128;

        //
        // Variables
        //
        public Dictionary<uint, byte> CellHatches = new Dictionary<uint, byte>();
        /// <summary>
        /// Keyed "x1,y1,x2,y2"; each list holds the done stretches of that line as fractions from 0
        /// to 1, and ToggleLineHatch sorts it by Min after every change.
        /// </summary>
        public Dictionary<string, List<Interval<float>>> LineHatches = new Dictionary<string, List<Interval<float>>>();
        /// <summary>
        /// Keyed "x,y"; only the presence of a key matters, and the stored value is always true.
        /// </summary>
        public Dictionary<string, bool> NodeHatches = new Dictionary<string, bool>();

        /// <summary>
        /// User-added counters. Toggles change only those whose Status is true, and each is saved
        /// with its own times and totals.
        /// </summary>
        public readonly List<StatsCounter> Counters = new List<StatsCounter>();
        /// <summary>
        /// One counter per day, keyed year-month-day with no zero padding, the same shape
        /// DateTime.Now.ToString("yyyy-M-d") produces, so TodaysCalendarCounter can find the day
        /// loaded from the file.
        /// </summary>
        public readonly Dictionary<string, StatsCounter> Calendar = new Dictionary<string, StatsCounter>();
        /// <summary>
        /// Holds the same keys as Calendar, sorted by CalendarComparer, and gives the order in
        /// which days are written.
        /// </summary>
        public readonly List<string> CalendarDates = new List<string>();
        /// <summary>
        /// Created in the constructor. Its totals are never written to the file; they are rebuilt
        /// from the hatch maps on each load.
        /// </summary>
        public readonly StatsCounter DefaultCounter = null;

        public readonly CSPattern Pattern = null;

        /// <summary>
        /// Guards the hatch maps, counters and calendar between the UI thread and the save task;
        /// Java semaphores are not reentrant, so no code may take it while already holding it.
        /// </summary>
        private Java.Util.Concurrent.Semaphore dataSem = new Java.Util.Concurrent.Semaphore(1);
        /// <summary>
        /// Guards commitRequired, which records that a save has been asked for since the save task
        /// last read it.
        /// </summary>
        private Java.Util.Concurrent.Semaphore commitRequiredSem = new Java.Util.Concurrent.Semaphore(1);
        /// <summary>
        /// Guards commitRunning, which stops Commit from starting a second save task while one is
        /// looping.
        /// </summary>
        private Java.Util.Concurrent.Semaphore commitRunningSem = new Java.Util.Concurrent.Semaphore(1);
        private bool commitRunning;
        private bool commitRequired;
        /// <summary>
        /// After a failed open or write, a save task raises the request again only while it has
        /// made fewer than this many passes; a later Commit starts a new task.
        /// </summary>
        private const int MaxRecommitAttempts = 3;

        /// <summary>
        /// Orders calendar keys by parsed date; if either key fails to parse the two are treated as
        /// equal.
        /// </summary>
        public class CalendarComparer : IComparer<string>
        {
            public int Compare(string d1, string d2) {
                try {
                    DateTime dt1 = DateTime.Parse(d1);
                    DateTime dt2 = DateTime.Parse(d2);
                    return dt1.CompareTo(dt2);
                }
                catch {
                    return 0;
                }
            }
        }

        //
        // Constructor
        //
        public CSPatternStats(CSPattern pattern)
        {
            // Times are stored as unsigned seconds since the Unix epoch and turned back into
            // DateTime values from this base.
            DateTime unixBaseTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

            Pattern = pattern;
            FileName = pattern.FileName + ".stats";
            // Created before the file is opened, so the object has a zeroed default counter even
            // when there is no stats file.
            DefaultCounter = new StatsCounter();

            Stream s = null;
            try {
                // A missing or unopenable file leaves every map, counter and calendar empty.
                s = MainActivity.CurrentInstance.OpenFileInput(FileName);
            }
            catch {
                // File No Exist
                s = null;
            }
            if (s == null) {
                return;
            }

            byte[] buffer;
            ushort fileType;
            ushort fileVersion = 0;

            //
            // HEADER
            //
            buffer = new byte[6];
            // If the header cannot be read, the stream is closed and the object stays empty.
            try {
                s.Read(buffer, 0, buffer.Length);
            }
            catch {
                s.Close();
                return;
            }

            // The header is three ushorts, as Commit writes them: a file type word, the format
            // version, and the type word shifted left by (version % 8, or 8 when that is 0).
            fileType = BitConverter.ToUInt16(buffer, 0);
            fileVersion = BitConverter.ToUInt16(buffer, 2);
            ushort fileSal = BitConverter.ToUInt16(buffer, 4);

            // Worked example: version 3 gives a shift of 3, while version 8 or 16 gives 0 and so
            // becomes 8. A header whose third word does not match is treated as no file.
            int sh = (fileVersion % 8 != 0 ? fileVersion % 8 : 8);
            if (fileSal != (ushort)(fileType << sh)) {
                s.Close();
                return;
            }

            //
            // COMMON BLOCK
            //
            buffer = new byte[4];
            // For version 2 this is the number of 32-bit words in the packed cell bitmap;
            // otherwise it is the byte length of the cell map, which Commit writes as Width times
            // Height.
            s.Read(buffer, 0, buffer.Length);
            uint fileCellImgSize = BitConverter.ToUInt32(buffer, 0);

            buffer = new byte[12];
            s.Read(buffer, 0, buffer.Length);
            // Example: a stored 3600 becomes one hour after the epoch, in UTC. The third word is
            // time spent, in seconds.
            DefaultCounter.StartTime = unixBaseTime.AddSeconds(BitConverter.ToUInt32(buffer, 0));
            DefaultCounter.LastTime = unixBaseTime.AddSeconds(BitConverter.ToUInt32(buffer, 4));
            DefaultCounter.TimeSpent = BitConverter.ToUInt32(buffer, 8);

            if (fileVersion == 2) {
                V2ReadHatches(s, fileCellImgSize);
            }
            else {
                //
                // CELLS MAP
                //
                buffer = new byte[fileCellImgSize];
                s.Read(buffer, 0, buffer.Length);
                // Index j is the cell offset. Zero bytes are skipped, so CellHatches only gets
                // cells with at least one hatched bit, the same rule ToggleCellHatch keeps.
                for (int j = 0; j < buffer.Length; j++) {
                    if (buffer[j] != 0x00) {
                        CellHatches.Add((uint)j, buffer[j]);
                    }
                }
            }

            //
            // NODES
            //
            buffer = new byte[4];
            s.Read(buffer, 0, buffer.Length);
            uint fileNodeCount = BitConverter.ToUInt32(buffer, 0);
            // Each node takes 4 bytes, an x then a y ushort; a repeated node is added once.
            for (int j = 0; j < fileNodeCount; j++) {
                buffer = new byte[4];
                s.Read(buffer, 0, buffer.Length);

                ushort x = BitConverter.ToUInt16(buffer, 0);
                ushort y = BitConverter.ToUInt16(buffer, 2);
                string key = x.ToString() + "," + y.ToString();

                if (!NodeHatches.ContainsKey(key)) {
                    NodeHatches.Add(key, true);
                }
            }

            //
            // LINES
            //
            buffer = new byte[4];
            s.Read(buffer, 0, buffer.Length);
            uint fileLineCount = BitConverter.ToUInt32(buffer, 0);
            for (int j = 0; j < fileLineCount; j++) {
                buffer = new byte[12];
                s.Read(buffer, 0, buffer.Length);

                ushort x1 = BitConverter.ToUInt16(buffer, 0);
                ushort y1 = BitConverter.ToUInt16(buffer, 2);
                ushort x2 = BitConverter.ToUInt16(buffer, 4);
                ushort y2 = BitConverter.ToUInt16(buffer, 6);
                uint fileRangeCount = BitConverter.ToUInt32(buffer, 8);

                // A line stored with no ranges gets no map entry, and no range bytes follow it.
                if (fileRangeCount != 0) {
                    string key = x1.ToString() + "," + y1.ToString() + "," + x2.ToString() + "," + y2.ToString();

                    if (!LineHatches.ContainsKey(key)) {
                        LineHatches.Add(key, new List<Interval<float>>());
                    }

                    // Each range is 8 bytes, a float Min then a float Max; for example 3 ranges
                    // take 24 bytes, and range k starts at byte 8k.
                    buffer = new byte[fileRangeCount * 4 * 2];
                    s.Read(buffer, 0, buffer.Length);

                    for (int k = 0; k < fileRangeCount; k++) {
                        float min = BitConverter.ToSingle(buffer, k * 4 * 2 + 0);
                        float max = BitConverter.ToSingle(buffer, k * 4 * 2 + 4);
                        LineHatches[key].Add(new Interval<float>(min, max));
                    }
                }
            }

            //
            // HATCH COUNTS
            //
            DefaultCounter.Totals[FullType] = GetCountByType(Pattern, CSPattern.ItemType.Full);
            DefaultCounter.Totals[HalfType] = GetCountByType(Pattern, CSPattern.ItemType.Half);
            DefaultCounter.Totals[QuarterType] = GetCountByType(Pattern, CSPattern.ItemType.Quarter);
            DefaultCounter.Totals[ThreeQuarterType] = GetCountByType(Pattern, CSPattern.ItemType.ThreeQuarter);
            DefaultCounter.Totals[PetitType] = GetCountByType(Pattern, CSPattern.ItemType.Petit);
            DefaultCounter.Totals[FrenchKnotType] = GetCountByType(Pattern, CSPattern.ItemType.FrenchKnot);
            DefaultCounter.Totals[BeadType] = GetCountByType(Pattern, CSPattern.ItemType.Bead);
            DefaultCounter.Totals[BackstitchType] = GetCountByType(Pattern, CSPattern.ItemType.BackStitch);

            // Version 2 files have no calendar, so today's entry is seeded with all progress so
            // far.
            if (fileVersion == 2) {
                string dateKey = DateTime.Now.ToString("yyyy-M-d");

                StatsCounter today = new StatsCounter();
                today.Totals[FullType] = DefaultCounter.Totals[FullType];
                today.Totals[HalfType] = DefaultCounter.Totals[HalfType];
                today.Totals[QuarterType] = DefaultCounter.Totals[QuarterType];
                today.Totals[ThreeQuarterType] = DefaultCounter.Totals[ThreeQuarterType];
                today.Totals[PetitType] = DefaultCounter.Totals[PetitType];
                today.Totals[FrenchKnotType] = DefaultCounter.Totals[FrenchKnotType];
                today.Totals[BeadType] = DefaultCounter.Totals[BeadType];
                today.Totals[BackstitchType] = DefaultCounter.Totals[BackstitchType];

                Calendar.Add(dateKey, today);
                CalendarDates.Add(dateKey);
            }


            // Any exception in the counter or calendar blocks ends loading without error; counters
            // and days added before it are kept.
            try {
                //
                // INDIVIDUAL COUNTERS
                //
                buffer = new byte[4];
                s.Read(buffer, 0, buffer.Length);
                uint fileCounters = BitConverter.ToUInt32(buffer, 0);
                for (int j = 0; j < fileCounters; j++) {
                    StatsCounter counter = new StatsCounter();
                    Counters.Add(counter);

                    // 13 bytes: a status byte, then start, last and time-spent words of 4 bytes
                    // each.
                    buffer = new byte[1+4+4+4];
                    s.Read(buffer, 0, buffer.Length);
                    // Only the value 1 means running; any other byte loads as stopped.
                    counter.Status = (buffer[0] == 1);
                    counter.StartTime = unixBaseTime.AddSeconds(BitConverter.ToUInt32(buffer, 1));
                    counter.LastTime = unixBaseTime.AddSeconds(BitConverter.ToUInt32(buffer, 5));
                    counter.TimeSpent = BitConverter.ToUInt32(buffer, 9);
                    
                    if (fileVersion == 2) {
                        V2ReadHatches(s, fileCellImgSize, counter);
                    }
                    else {
                        // Eight 4-byte values: seven int totals, then the backstitch total as a
                        // float at offset 28, since backstitch progress is counted in fractional
                        // cells.
                        buffer = new byte[8 * 4];
                        s.Read(buffer, 0, buffer.Length);

                        // Full
                        counter.Totals[FullType] = BitConverter.ToInt32(buffer, 0);

                        // Half
                        counter.Totals[HalfType] = BitConverter.ToInt32(buffer, 4);

                        // Quarter
                        counter.Totals[QuarterType] = BitConverter.ToInt32(buffer, 8);

                        // ThreeQuarter
                        counter.Totals[ThreeQuarterType] = BitConverter.ToInt32(buffer, 12);

                        // Petit
                        counter.Totals[PetitType] = BitConverter.ToInt32(buffer, 16);

                        // FrenchKnot
                        counter.Totals[FrenchKnotType] = BitConverter.ToInt32(buffer, 20);

                        // Bead
                        counter.Totals[BeadType] = BitConverter.ToInt32(buffer, 24);

                        // Backstitch64
                        counter.Totals[BackstitchType] = BitConverter.ToSingle(buffer, 28);
                    }
                }

                // Only versions after 2 have a calendar block.
                if (fileVersion > 2) {
                    //
                    // CALENDAR
                    //
                    buffer = new byte[4];
                    s.Read(buffer, 0, buffer.Length);
                    uint totalDays = BitConverter.ToUInt32(buffer, 0);
                    for (int i = 0; i < totalDays; i++) {
                        // Each day takes 36 bytes: a 2-byte year, a month byte and a day byte,
                        // then eight 4-byte totals in the same order as the counters.
                        buffer = new byte[36];
                        s.Read(buffer, 0, buffer.Length);
                        ushort year = BitConverter.ToUInt16(buffer, 0);
                        byte month = buffer[2];
                        byte day = buffer[3];
                        // The key is built without zero padding so it matches the shape
                        // TodaysCalendarCounter uses.
                        string date = year.ToString() + "-" + month.ToString() + "-" + day.ToString();

                        try {
                            // A day that does not parse as a date stops reading the rest of the
                            // calendar; days already added are kept.
                            DateTime.Parse(date);
                        }
                        catch {
                            // Error parsing date.
                            break;
                        }

                        StatsCounter counter = new StatsCounter();
                        // Totals start after the 4 date bytes.
                        int index = 4;

                        // Full
                        counter.Totals[FullType] = BitConverter.ToInt32(buffer, index);
                        index += 4;

                        // Half
                        counter.Totals[HalfType] = BitConverter.ToInt32(buffer, index);
                        index += 4;

                        // Quarter
                        counter.Totals[QuarterType] = BitConverter.ToInt32(buffer, index);
                        index += 4;

                        // ThreeQuarter
                        counter.Totals[ThreeQuarterType] = BitConverter.ToInt32(buffer, index);
                        index += 4;

                        // Petit
                        counter.Totals[PetitType] = BitConverter.ToInt32(buffer, index);
                        index += 4;

                        // FrenchKnot
                        counter.Totals[FrenchKnotType] = BitConverter.ToInt32(buffer, index);
                        index += 4;

                        // Bead
                        counter.Totals[BeadType] = BitConverter.ToInt32(buffer, index);
                        index += 4;

                        // Backstitch64
                        counter.Totals[BackstitchType] = BitConverter.ToSingle(buffer, index);

                        Calendar.Add(date, counter);
                        CalendarDates.Add(date);
                    }

                    // Sorted so that CalendarDates is in date order, whatever the order of days in
                    // the file.
                    CalendarDates.Sort(new CalendarComparer());
                }

            } catch {
                // Old file version
            }

            s.Close();
        }

        /// <summary>
        /// The new counter starts running, with zero totals and its clock starting now, and the
        /// change is saved.
        /// </summary>
        public void AddCustomCounter()
        {
            dataSem.Acquire();
            Counters.Add(new StatsCounter());
            dataSem.Release();
            Commit();
        }

        /// <summary>
        /// An index at or beyond Count does nothing and does not save.
        /// </summary>
        public void DeleteCustomCounter(int index)
        {
            if (index < Counters.Count) {
                dataSem.Acquire();
                Counters.RemoveAt(index);
                dataSem.Release();
                Commit();
            }
        }

        /// <summary>
        /// Clears every map, counter and day and resets the default counter, then saves, so the
        /// file also ends up empty of progress.
        /// </summary>
        public void Clear()
        {
            dataSem.Acquire();
            Counters.Clear();
            Calendar.Clear();
            CalendarDates.Clear();
            DefaultCounter.Reset();
            CellHatches.Clear();
            NodeHatches.Clear();
            LineHatches.Clear();
            dataSem.Release();
            Commit();
        }

        /// <summary>
        /// Each cell offset keeps one byte with a bit per sub-position, and Subdiv picks the bit;
        /// for example the byte 0b0101 means sub-positions 0 and 2 are hatched.
        /// </summary>
        public bool TestCellHatch(CSStitch stitch)
        {
            uint offset = stitch.Offset;
            int subdiv = stitch.Subdiv;
            return CellHatches.ContainsKey(offset) && (CellHatches[offset] & (1 << subdiv)) != 0;
        }

        public bool TestNodeHatch(CSNode node)
        {
            // Keys are "x,y", the same format the loader and ToggleNodeHatch build.
            string key = node.X.ToString() + "," + node.Y.ToString();
            return NodeHatches.ContainsKey(key);
        }

        public bool TestLineHatch(CSBackstitch bs, float point)
        {
            // The point is widened by 0.001 each way, so a point lying on the edge of a stored
            // stretch still tests as hatched.
            Interval<float> value = new Interval<float>(point - .001f, point + .001f);
            string key = bs.x1.ToString() + "," + bs.y1.ToString() + "," + bs.x2.ToString() + "," + bs.y2.ToString();

            if (!LineHatches.ContainsKey(key)) {
                return false;
            }

            return value.IsIntersection(LineHatches[key]);
        }

        /// <summary>
        /// Adds up the lengths of the stored stretches to give the fraction of the line done; for
        /// example [0, 0.25] and [0.5, 1] give 0.75. Overlapping stretches would be counted twice,
        /// so this relies on the list having none.
        /// </summary>
        public float GetLineTotal(CSBackstitch bs)
        {
            string key = bs.x1.ToString() + "," + bs.y1.ToString() + "," + bs.x2.ToString() + "," + bs.y2.ToString();
            if (!LineHatches.ContainsKey(key)) {
                return 0;
            }

            float total = 0;
            foreach (Interval<float> interval in LineHatches[key]) {
                total += (interval.Max - interval.Min);
            }

            return total;
        }

        public void ToggleCellHatch(CSStitch stitch, bool state)
        {
            // A request that matches the current state does nothing, so totals change only on a
            // real change.
            if (TestCellHatch(stitch) == state) {
                return;
            }

            uint offset = stitch.Offset;
            int subdiv = stitch.Subdiv;

            dataSem.Acquire();

            // A zero byte is added first so the bit operations below have an entry to work on.
            if (!CellHatches.ContainsKey(offset)) {
                CellHatches.Add(offset, 0);
            }

            int itemInc = 0;

            if (state) {
                // Setting adds one stitch to the totals and clearing removes one.
                CellHatches[offset] |= (byte)(1 << subdiv);
                itemInc++;
            }
            else {
                CellHatches[offset] &= (byte)~(1 << subdiv);
                itemInc--;
            }

            // An empty byte is removed, so CellHatches only ever holds cells with some hatch.
            if (CellHatches[offset] == 0) {
                CellHatches.Remove(offset);
            }

            dataSem.Release();

            // Totals are updated after dataSem is released, because TodaysCalendarCounter may take
            // dataSem itself to add a new day.
            UpdateTotalsByType((int)stitch.ItemType, itemInc);
            stitch.RendererPushHatchState(state);
        }

        public void ToggleNodeHatch(CSNode node, bool state)
        {
            // Same key format as TestNodeHatch and the loader; returns early when the node is
            // already in the requested state.
            string key = node.X.ToString() + "," + node.Y.ToString();
            bool testResult = NodeHatches.ContainsKey(key);
            if (testResult == state) {
                return;
            }

            int itemType = (int)node.ItemType;

            int itemInc = 0;

            dataSem.Acquire();
            if (state) {
                NodeHatches.Add(key, true);
                itemInc++;
            }
            else {
                NodeHatches.Remove(key);
                itemInc--;
            }
            dataSem.Release();

            // Called outside dataSem for the same reason as in ToggleCellHatch.
            UpdateTotalsByType(itemType, itemInc);
            node.RendererPushHatchState(state);
        }

        public void ToggleLineHatch(CSBackstitch bs, Interval<float> range, bool state)
        {
            // The done fraction is read before the change, so the change in totals can be worked
            // out after it.
            float cellCount = bs.CellCount;
            float previousFraction = GetLineTotal(bs);
            
            dataSem.Acquire();
            string key = bs.x1.ToString() + "," + bs.y1.ToString() + "," + bs.x2.ToString() + "," + bs.y2.ToString();

            if (!LineHatches.ContainsKey(key)) {
                LineHatches.Add(key, new List<Interval<float>>());
            }

            // The range is clamped to [0, 1]; for example [-0.2, 0.4] becomes [0, 0.4].
            if (range.Min < 0) {
                range = new Interval<float>(0, range.Max);
            }
            if (range.Max > 1) {
                range = new Interval<float>(range.Min, 1);
            }

            List<Interval<float>> intervalRanges = LineHatches[key];
            // A range that touches stored stretches is merged in when setting, or cut out when
            // clearing. A range that touches none is added when setting, and clearing it changes
            // nothing.
            if (range.IsIntersection(intervalRanges)) {
                if (state) {
                    LineHatches[key] = range.Combine(intervalRanges);
                }
                else {
                    List<Interval<float>> newRange = range.Exclude(intervalRanges);
                    if (newRange != null) {
                        LineHatches[key] = newRange;
                    }
                    else {
                        LineHatches.Remove(key);
                    }
                }
            }
            else {
                if (state) {
                    LineHatches[key].Add(range);
                }
            }
            // Lines left with no stretches are removed from the map.
            if (LineHatches[key].Count == 0) {
                LineHatches.Remove(key);
            }

            if (LineHatches.ContainsKey(key)) {
                // Stretches are kept in order of Min.
                LineHatches[key].Sort(new Comparison<Interval<float>>(Interval<float>.SorterByMin));
            }
            dataSem.Release();

            float newFraction = GetLineTotal(bs);
            // The change in fraction times the line's cell count is the change in backstitch
            // totals; for example a line of 4 cells going from 0.25 to 0.75 adds 2.
            float inc = newFraction * cellCount - previousFraction * cellCount;

            if (inc != 0) {
                UpdateTotalsByType(BackstitchType, inc); // 64 = Backstitch64
            }
        }

        /// <summary>
        /// Each call marks a save as needed. If the save task is already looping, it picks up the
        /// flag on its next pass; otherwise a new task is started.
        /// </summary>
        public void Commit()
        {
            commitRequiredSem.Acquire();
            commitRequired = true;
            commitRequiredSem.Release();

            commitRunningSem.Acquire();
            bool currentlyRunning = commitRunning;
            commitRunningSem.Release();

            if (currentlyRunning) {
                return;
            }
            else {
                commitRunning = true;
            }

            // Each pass takes and clears the flag and writes the whole file. The task ends, and
            // clears commitRunning, on the first pass that finds no request.
            System.Threading.Tasks.Task.Factory.StartNew(() => {
                int recommitAttempts = 0;
                while (true) {
                    commitRequiredSem.Acquire();
                    bool runNow = commitRequired;
                    commitRequired = false;
                    commitRequiredSem.Release();

                    if (!runNow) {
                        commitRunningSem.Acquire();
                        commitRunning = false;
                        commitRunningSem.Release();
                        break;
                    }
                    else {
                        // Counts every pass that writes, including passes that follow a later
                        // Commit, toward MaxRecommitAttempts.
                        recommitAttempts += 1;
                    }

                    DateTime unixBaseTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

                    byte[] buffer;
                    Stream s = null;
                    bool errorDuringRun = false;
                    try {
                        // Without the append flag, each pass writes the file from the start.
                        s = MainActivity.CurrentInstance.OpenFileOutput(FileName, FileCreationMode.WorldReadable);
                    }
                    catch (Exception) {
                        // If the file cannot be opened, this pass is skipped and the request is
                        // raised again, as after a failed write.
                        if (recommitAttempts < MaxRecommitAttempts) {
                            commitRequiredSem.Acquire();
                            commitRequired = true;
                            commitRequiredSem.Release();
                        }
                        continue;
                    }
                    // The constructor checks these three header words; the third must equal the
                    // type word shifted as computed below, or the file is ignored on load.
                    ushort fileType = 12461; // 2 BYTES
                    ushort fileVer = Version; // 2 BYTES
                    int sh = (fileVer % 8 != 0 ? fileVer % 8 : 8); // SALT
                    ushort saltedVer = (ushort)(fileType << sh);

                    try {
                        s.Write(BitConverter.GetBytes(fileType), 0, 2);
                        s.Write(BitConverter.GetBytes(fileVer), 0, 2);
                        s.Write(BitConverter.GetBytes(saltedVer), 0, 2);

                        // The cell count written here is the byte length of the cell map that
                        // follows, which the loader reads back as fileCellImgSize.
                        s.Write(BitConverter.GetBytes((uint)CellCount), 0, 4);
                    }
                    catch {
                        errorDuringRun = true;
                    }

                    // Each of the three sections takes dataSem on its own, so toggles on other
                    // threads can run between them.
                    dataSem.Acquire();
                    try {
                        TimeSpan startTime = DefaultCounter.StartTime - unixBaseTime;
                        TimeSpan lastTime = DefaultCounter.LastTime - unixBaseTime;
                        // ResetCurrentTime adds the running time to TimeSpent and restarts the
                        // clock, so the stored value is the total time up to this save.
                        uint currentTime = DefaultCounter.ResetCurrentTime();

                        s.Write(BitConverter.GetBytes(
                            (uint)startTime.TotalSeconds), 0, 4);
                        s.Write(BitConverter.GetBytes(
                            (uint)lastTime.TotalSeconds), 0, 4);
                        s.Write(BitConverter.GetBytes(currentTime), 0, 4);

                        // Cells map
                        buffer = new byte[CellCount];
                        for (uint i = 0; i < CellCount; i++) {
                            if (CellHatches.ContainsKey(i)) {
                                buffer[i] = CellHatches[i];
                            }
                            else {
                                buffer[i] = 0;
                            }
                        }
                        s.Write(buffer, 0, buffer.Length);

                        // Nodes
                        s.Write(BitConverter.GetBytes((uint)NodeHatches.Count), 0, 4);
                        // Node and line keys are split back into ushorts, which is the binary form
                        // the loader reads.
                        foreach (string storedNodeHash in NodeHatches.Keys) {
                            string[] point = storedNodeHash.Split(',');
                            ushort x = Convert.ToUInt16(point[0]);
                            ushort y = Convert.ToUInt16(point[1]);
                            s.Write(BitConverter.GetBytes(x), 0, 2);
                            s.Write(BitConverter.GetBytes(y), 0, 2);
                        }

                        // Lines
                        s.Write(BitConverter.GetBytes((uint)LineHatches.Count), 0, 4);
                        foreach (string storedLineHash in LineHatches.Keys) {
                            string[] points = storedLineHash.Split(',');
                            ushort x1 = Convert.ToUInt16(points[0]);
                            ushort y1 = Convert.ToUInt16(points[1]);
                            ushort x2 = Convert.ToUInt16(points[2]);
                            ushort y2 = Convert.ToUInt16(points[3]);
                            s.Write(BitConverter.GetBytes(x1), 0, 2);
                            s.Write(BitConverter.GetBytes(y1), 0, 2);
                            s.Write(BitConverter.GetBytes(x2), 0, 2);
                            s.Write(BitConverter.GetBytes(y2), 0, 2);

                            // The range count is written before the ranges, so the loader knows
                            // how many 8-byte pairs to read.
                            uint rangeCount = (uint)LineHatches[storedLineHash].Count;
                            s.Write(BitConverter.GetBytes(rangeCount), 0, 4);
                            foreach (Interval<float> range in LineHatches[storedLineHash]) {
                                s.Write(BitConverter.GetBytes(range.Min), 0, 4);
                                s.Write(BitConverter.GetBytes(range.Max), 0, 4);
                            }
                        }
                    }
                    catch {
                        errorDuringRun = true;
                    }
                    dataSem.Release();

                    dataSem.Acquire();
                    try {
                        //
                        // COUNTERS
                        //
                        s.Write(BitConverter.GetBytes((uint)Counters.Count), 0, 4);
                        foreach (StatsCounter c in Counters) {
                            s.WriteByte(c.Status == true ? (byte)1 : (byte)0);

                            TimeSpan startTime = c.StartTime - unixBaseTime;
                            TimeSpan lastTime = c.LastTime - unixBaseTime;
                            // As with the default counter, running time is added to TimeSpent at
                            // each save.
                            uint currentTime = c.ResetCurrentTime();

                            s.Write(BitConverter.GetBytes(
                                (uint)startTime.TotalSeconds), 0, 4);
                            s.Write(BitConverter.GetBytes(
                                (uint)lastTime.TotalSeconds), 0, 4);
                            s.Write(BitConverter.GetBytes(currentTime), 0, 4);

                            // The seven item totals are written as truncated ints; the backstitch
                            // total is written as a 4-byte float so fractions survive.
                            s.Write(BitConverter.GetBytes((int)c.Totals[FullType]), 0, 4);
                            s.Write(BitConverter.GetBytes((int)c.Totals[HalfType]), 0, 4);
                            s.Write(BitConverter.GetBytes((int)c.Totals[QuarterType]), 0, 4);
                            s.Write(BitConverter.GetBytes((int)c.Totals[ThreeQuarterType]), 0, 4);
                            s.Write(BitConverter.GetBytes((int)c.Totals[PetitType]), 0, 4);
                            s.Write(BitConverter.GetBytes((int)c.Totals[FrenchKnotType]), 0, 4);
                            s.Write(BitConverter.GetBytes((int)c.Totals[BeadType]), 0, 4);
                            s.Write(BitConverter.GetBytes(c.Totals[BackstitchType]), 0, 4);
                        }
                    }
                    catch {
                        errorDuringRun = true;
                    }
                    dataSem.Release();

                    dataSem.Acquire();
                    try {
                        //
                        // CALENDAR
                        // 
                        s.Write(BitConverter.GetBytes((uint)CalendarDates.Count), 0, 4);
                        foreach (string dt in CalendarDates) {
                            StatsCounter c = Calendar[dt];

                            // Each key is split back into year, month and day; with the eight
                            // totals each entry comes to the 36 bytes the loader reads.
                            string[] dateComponents = dt.Split('-');
                            ushort year = Convert.ToUInt16(dateComponents[0]);
                            byte month = Convert.ToByte(dateComponents[1]);
                            byte day = Convert.ToByte(dateComponents[2]);
                            s.Write(BitConverter.GetBytes(year), 0, 2);
                            s.WriteByte(month);
                            s.WriteByte(day);

                            s.Write(BitConverter.GetBytes((int)c.Totals[FullType]), 0, 4);
                            s.Write(BitConverter.GetBytes((int)c.Totals[HalfType]), 0, 4);
                            s.Write(BitConverter.GetBytes((int)c.Totals[QuarterType]), 0, 4);
                            s.Write(BitConverter.GetBytes((int)c.Totals[ThreeQuarterType]), 0, 4);
                            s.Write(BitConverter.GetBytes((int)c.Totals[PetitType]), 0, 4);
                            s.Write(BitConverter.GetBytes((int)c.Totals[FrenchKnotType]), 0, 4);
                            s.Write(BitConverter.GetBytes((int)c.Totals[BeadType]), 0, 4);
                            s.Write(BitConverter.GetBytes(c.Totals[BackstitchType]), 0, 4);
                        }
                    }
                    catch {
                        errorDuringRun = true;
                    }
                    dataSem.Release();

                    // Closing flushes what is left, so it can fail like a write.
                    try {
                        s.Close();
                    }
                    catch {
                        errorDuringRun = true;
                    }

                    // A failed write raises the request flag again, so the loop writes the file
                    // once more, while the task has made fewer than MaxRecommitAttempts passes.
                    if (errorDuringRun && recommitAttempts < MaxRecommitAttempts) {
                        commitRequiredSem.Acquire();
                        commitRequired = true;
                        commitRequiredSem.Release();
                    }
                }
            });
        }

        /// <summary>
        /// Recounts done items of one type from the hatch maps. Backstitch sums each line's cell
        /// count times its done fraction; knots and beads count hatched nodes of that type; every
        /// other type counts each stitch in a hatched cell whose sub-position bit is set.
        /// </summary>
        private float GetCountByType(CSPattern pattern, CSPattern.ItemType type)
        {
            float count = 0;
            if (type == CSPattern.ItemType.BackStitch) {
                foreach (CSBackstitch bs in pattern.backstitches) {
                    float lineFraction = GetLineTotal(bs);
                    if (lineFraction > 0) {
                        count += bs.CellCount * lineFraction;
                    }
                }
            }
            else if (type == CSPattern.ItemType.FrenchKnot ||
                     type == CSPattern.ItemType.Bead) {
                foreach (CSNode node in pattern.nodes) {
                    if (node.ItemType == type) {
                        string key = node.X.ToString() + "," + node.Y.ToString();
                        if (NodeHatches.ContainsKey(key)) {
                            count += 1;
                        }
                    }
                }
            }
            else {
                foreach (uint key in CellHatches.Keys) {
                    // Offsets at or beyond the pattern's offset table are skipped.
                    if (key >= 0 && key < pattern.Offsets.Length) {
                        foreach (CSStitch stitch in pattern.Offsets[(int)key]) {
                            // The bit index comes from the stitch type here, whereas TestCellHatch
                            // and ToggleCellHatch use stitch.Subdiv; the two must agree for
                            // recomputed totals to match toggled bits.
                            int subdiv = SubdivForStitchType(stitch.Type);

                            if (stitch.ItemType == type &&
                                (CellHatches[key] & (1 << subdiv)) != 0) {
                                count += 1;
                            }
                        }
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// Keeps time for one counter as saved seconds plus the seconds since the current running
        /// stretch began. Totals holds a done count for each item type.
        /// </summary>
        public class StatsCounter
        {
            /// <summary>
            /// A running counter adds its current stretch to TotalTime, and UpdateTotalsByType adds
            /// to its totals.
            /// </summary>
            public bool Status = true;

            public DateTime StartTime = DateTime.Now;
            public DateTime LastTime = DateTime.Now;
            public uint TimeSpent;

            /// <summary>
            /// Marks when the current running stretch began; ResetCurrentTime moves it to now.
            /// </summary>
            private DateTime dateForCurrentTime = DateTime.Now;
            public uint CurrentTime {
                get {
                    return (uint)(DateTime.Now - dateForCurrentTime).TotalSeconds;
                }
            }
            /// <summary>
            /// Example: with TimeSpent 100 and a stretch that began 30 seconds ago, this returns
            /// 130 while running and 100 when stopped.
            /// </summary>
            public uint TotalTime {
                get {
                    if (!Status) {
                        return TimeSpent;
                    }
                    return TimeSpent + CurrentTime;
                }
            }

            public Dictionary<int, float> Totals = new Dictionary<int, float>();

            /// <summary>
            /// All eight keys are added up front, so += on any of them never misses.
            /// </summary>
            public StatsCounter()
            {
                Totals.Add(FullType, 0);
                Totals.Add(HalfType, 0);
                Totals.Add(QuarterType, 0);
                Totals.Add(ThreeQuarterType, 0);
                Totals.Add(PetitType, 0);
                Totals.Add(FrenchKnotType, 0);
                Totals.Add(BeadType, 0);
                Totals.Add(BackstitchType, 0);
            }

            /// <summary>
            /// Adds the current stretch to TimeSpent and starts a new one now. When stopped,
            /// TotalTime is just TimeSpent, so only the clock start moves.
            /// </summary>
            public uint ResetCurrentTime()
            {
                TimeSpent = TotalTime;
                dateForCurrentTime = DateTime.Now;
                return TimeSpent;
            }

            /// <summary>
            /// The clock is restarted before TimeSpent is zeroed, so the counter restarts from zero
            /// as of now.
            /// </summary>
            public void Reset()
            {
                StartTime = DateTime.Now;
                LastTime = DateTime.Now;
                ResetCurrentTime();
                TimeSpent = 0;

                Totals[FullType] = 0;
                Totals[HalfType] = 0;
                Totals[QuarterType] = 0;
                Totals[ThreeQuarterType] = 0;
                Totals[PetitType] = 0;
                Totals[FrenchKnotType] = 0;
                Totals[BeadType] = 0;
                Totals[BackstitchType] = 0;
            }

            /// <summary>
            /// Resetting while still stopped moves the stretch start to now without adding the
            /// paused time, and only then does the counter run again.
            /// </summary>
            public void Start()
            {
                ResetCurrentTime();
                Status = true;
            }

            /// <summary>
            /// Running time is added to TimeSpent before Status is cleared; after that TotalTime
            /// returns TimeSpent alone.
            /// </summary>
            public void Stop()
            {
                LastTime = DateTime.Now;
                TimeSpent = TotalTime;
                Status = false;
            }
        }

        /// <summary>
        /// Adds a change to the default counter, to every running custom counter and to today's
        /// calendar counter. Type 0 is ignored; a negative change undoes a hatch.
        /// </summary>
        private void UpdateTotalsByType(int itemType, float itemInc)
        {
            if (itemType == UnusedType) {
                return;
            }

            DefaultCounter.Totals[itemType] += itemInc;

            foreach (StatsCounter c in Counters) {
                if (c.Status == true) {
                    c.Totals[itemType] += itemInc;
                }
            }

            // Fetching today's counter creates a day entry the first time a change lands on a new
            // date.
            TodaysCalendarCounter.Totals[itemType] += itemInc;
        }

        /// <summary>
        /// Takes dataSem only when it has to add a new day, so callers must not hold dataSem.
        /// </summary>
        private StatsCounter TodaysCalendarCounter {
            get {
                string dateKey = DateTime.Now.ToString("yyyy-M-d");
                if (!Calendar.ContainsKey(dateKey)) {
                    dataSem.Acquire();
                    Calendar.Add(dateKey, new StatsCounter());
                    CalendarDates.Add(dateKey);
                    CalendarDates.Sort(new CalendarComparer());
                    dataSem.Release();
                }
                return Calendar[dateKey];
            }
        }

        /// <summary>
        /// Maps a stitch type to its bit index in a CellHatches byte: 1, 2 or 3 for the grouped
        /// types, and 0 for all other types. V2ReadHatches uses the same table.
        /// </summary>
        private int SubdivForStitchType(CSStitch.StitchType type)
        {
            switch (type) {
                case CSStitch.StitchType.HalfBottom:
                case CSStitch.StitchType.ThreeQuarterTR:
                case CSStitch.StitchType.QuarterTR:
                case CSStitch.StitchType.PetitTR:
                    return 1;

                case CSStitch.StitchType.ThreeQuarterBR:
                case CSStitch.StitchType.QuarterBR:
                case CSStitch.StitchType.PetitBR:
                    return 2;

                case CSStitch.StitchType.ThreeQuarterBL:
                case CSStitch.StitchType.QuarterBL:
                case CSStitch.StitchType.PetitBL:
                    return 3;

                default:
                    return 0;
            }
        }

        /// <summary>
        /// Width times Height, which is also the length of the saved cell map.
        /// </summary>
        private int CellCount
        {
            get {
                return Pattern.Width * Pattern.Height;
            }
        }

        /// <summary>
        /// Reads a version 2 bitmap with one bit per cell offset; for example cell 37 is bit 5 of
        /// word 1. A set bit marks every stitch in that cell as done. With no counter the result
        /// fills CellHatches; with a counter, the stitches only add to that counter's totals by
        /// item type.
        /// </summary>
        private void V2ReadHatches(Stream s, uint fileWordCount,
                                   StatsCounter counter = null)
        {
            byte[] buffer = new byte[4 * fileWordCount];
            s.Read(buffer, 0, buffer.Length);
            UInt32[] compressedW = new UInt32[fileWordCount];
            for (int i = 0; i < fileWordCount; i++) {
                compressedW[i] = BitConverter.ToUInt32(buffer, i * 4);
            }

            for (int i = 0; i < Pattern.Offsets.Length; i++) {
                int compressedArrayIndex = i / 32;
                int compressedBitOffset = i % 32;
                byte hatch = 0;
                if ((compressedW[compressedArrayIndex] & (1 << compressedBitOffset)) != 0) {
                    foreach (CSStitch stitch in Pattern.Offsets[i]) {
                        int offset;
                        switch (stitch.Type) {
                            case CSStitch.StitchType.HalfBottom:
                            case CSStitch.StitchType.ThreeQuarterTR:
                            case CSStitch.StitchType.QuarterTR:
                            case CSStitch.StitchType.PetitTR:
                                offset = 1;
                                break;
                            case CSStitch.StitchType.ThreeQuarterBR:
                            case CSStitch.StitchType.QuarterBR:
                            case CSStitch.StitchType.PetitBR:
                                offset = 2;
                                break;
                            case CSStitch.StitchType.ThreeQuarterBL:
                            case CSStitch.StitchType.QuarterBL:
                            case CSStitch.StitchType.PetitBL:
                                offset = 3;
                                break;
                            default:
                                offset = 0;
                                break;
                        }

                        hatch |= (byte)(1 << offset);

                        // Item types of 0 or less are skipped, so UnusedType never gets a Totals
                        // entry.
                        if (counter != null && (int)stitch.ItemType > 0) {
                            counter.Totals[(int)stitch.ItemType]++;
                        }
                    }
                }

                // Only the call without a counter writes CellHatches, so reading a counter's
                // bitmap leaves the shared hatch map alone.
                if ((hatch > 0) & (counter == null)) {
                    CellHatches.Add((UInt32)i, hatch);
                }
            }
        }
    }
}
