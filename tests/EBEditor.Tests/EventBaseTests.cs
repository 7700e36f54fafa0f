/*
 * Tests EventBase by building small RAW bodies in three formats, indexing them and decoding time
 * windows. Body turns values into little-endian words. Series lays out a fixed 100-event sequence
 * for each format. Open and View wrap the index and decode calls in the order they need:
 * resetDecoder, clearIndex and generateIndex, then clearImage before each decodeUntilTime. Listed
 * and Drawn reduce a decoded window to a string or a pixel count, so a reused decoder can be
 * checked against a freshly opened one.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace EBEditor.Tests {
    /// <summary>
    /// Drives EventBase as MainWindow does: menu_open_Click (resetDecoder from the header,
    /// clearIndex, generateIndex over the body) and updateView (clearImage, decodeUntilTime).
    /// </summary>
    public class EventBaseTests {
        /// <summary>
        /// A RAW body, written word by word in the little-endian order that the decoder reads.
        /// </summary>
        class Body : List<byte> {
            /// <summary>
            /// Low byte first; bits above 16 are dropped by the byte casts.
            /// </summary>
            public Body W16(int w) { Add((byte)w); Add((byte)(w >> 8)); return this; }
            /// <summary>
            /// Low half first, so a 32-bit value lands as four little-endian bytes.
            /// </summary>
            public Body W32(uint w) { W16((int)(w & 0xFFFF)); return W16((int)(w >> 16)); }
            public Body W64(ulong w) { W32((uint)w); return W32((uint)(w >> 32)); }
            /// <summary>
            /// Only bits 0..23 of t survive: the 0x8 word carries bits 12..23 and the 0x6 word bits
            /// 0..11, so t 1600 gives 0x8000 then 0x6640.
            /// </summary>
            public Body Time30(ulong t) { W16(0x8000 | (int)((t >> 12) & 0xFFF)); return W16(0x6000 | (int)(t & 0xFFF)); }
            /// <summary>
            /// The y word comes first, then x with polarity at bit 11, so x must stay below 2048.
            /// </summary>
            public Body Event30(int x, int y, int p) { W16(y); return W16(0x2000 | (p << 11) | x); }
            public Body Vector30(int x, int y, int p, int mask12, int mask8) {
                // The 0x4 word's 12 mask bits mark pixels x..x+11, so mask 0x801 means x and x+11.
                W16(y).W16(0x3000 | (p << 11) | x).W16(0x4000 | mask12);
                // The 0x5 word with eight more mask bits is written only when mask8 is nonzero.
                return (mask8 != 0) ? W16(0x5000 | mask8) : this;
            }
            public Body Event20(ulong t, int x, int y, int p) {
                // Each event gets its own time-high word holding t >> 6, and the second word keeps
                // the low 6 bits, so 1650 splits into 25 and 50.
                W32(0x80000000 | (uint)(t >> 6));
                return W32(((uint)p << 28) | ((uint)(t & 63) << 22) | ((uint)x << 11) | (uint)y);
            }
            public Body Event21(ulong t, int x, int y, int p, uint mask) {
                // The time sits in the upper 32 bits, which W64 writes second, so four zero bytes
                // come first.
                W64((0x8UL << 60) | ((t >> 6) << 32));
                // The 32-bit mask marks pixels from x onward: mask 1 is just x, and 0x80000001
                // adds x+31.
                return W64(((ulong)p << 60) | ((t & 63) << 54) | ((ulong)x << 43) | ((ulong)y << 32) | mask);
            }
        }

        /// <summary>
        /// 100 events every 50us from 1600us (a multiple of 64, so the EVT 2.x TIME_HIGH word before
        /// the first event has its time), at x = 10+k, y = 20, polarity k%2. The last one (pos,
        /// 6550us) carries more events where the format allows: EVT 2.1 mask bits 0 and 31, EVT 3.0
        /// a VECT_12 with bits 0 and 11 and a VECT_8 with bit 0 (x 109, 120 and 121).
        /// </summary>
        static byte[] Series(int format) {
            var b = new Body();
            for (int k=0; k<100; k++) {
                // Times run up to 6550 at k 99, and odd k are positive, which gives 50 positive
                // and 50 negative events.
                ulong t = 1600 + 50 * (ulong)k;
                int x = 10 + k;
                int p = k % 2;
                bool last = (k == 99);
                if (format == EventBase.FMT_EVT20) b.Event20(t, x, 20, p);
                else if (format == EventBase.FMT_EVT21) b.Event21(t, x, 20, p, last ? 0x80000001 : 1);
                else if (last) b.Time30(t).Vector30(x, 20, p, 0x801, 0x01);
                else b.Time30(t).Event30(x, 20, p);
            }
            return b.ToArray();
        }

        static EventBase Open(int format, byte[] body) {
            // resetDecoder replaces the constructor's format, so every format is opened the same
            // way.
            var ev = new EventBase(EventBase.FMT_EVT30);
            ev.resetDecoder(format);
            ev.clearIndex();
            ev.generateIndex(body, 0, body.Length);
            return ev;
        }

        static void View(EventBase ev, byte[] body, ulong from, ulong to, int polarity) {
            ev.clearImage();
            ev.decodeUntilTime(body, from, to, polarity);
        }

        static string Listed(EventBase ev) {
            // Turns a window into t:x,y,p entries, so two decoders can be compared by string
            // equality.
            return string.Join(" ", ev.eventList.Select(e => $"{e.t}:{e.x},{e.y},{e.p}"));
        }

        static int Drawn(EventBase ev, byte attr) {
            int n = 0;
            // Counts drawn pixels whose ATTR_SELECTED bits equal attr: 0 counts unselected pixels
            // and ATTR_SELECTED counts selected ones.
            foreach (byte v in ev.image) if (v != EventBase.ATTR_NONE && (v & EventBase.ATTR_SELECTED) == attr) n++;
            return n;
        }

        [Theory]
        [InlineData(EventBase.FMT_EVT20, 50)]
        [InlineData(EventBase.FMT_EVT21, 51)]
        [InlineData(EventBase.FMT_EVT30, 52)]
        public void Open_IndexesTimeRangeAndCountsEvents(int format, int pos) {
            var body = Series(format);
            var ev = Open(format, body);
            Assert.Equal(1600UL, ev.beginTime);
            Assert.Equal(6550UL, ev.lastTime);
            // EVT 2.0 has 50 positives, the last EVT 2.1 mask adds x 140, and the EVT 3.0 vectors
            // add x 120 and 121.
            Assert.Equal(pos, ev.numPosEvent);
            Assert.Equal(50, ev.numNegEvent);

            // 6600 lies past the last event at 6550, so the window covers the whole series and its
            // counts must match the index's.
            View(ev, body, 1600, 6600, EventBase.POL_BOTH);
            Assert.Equal(pos, ev.numPosEvent);
            Assert.Equal(pos + 50, ev.eventList.Count);
        }

        [Theory]
        [InlineData(EventBase.POL_BOTH, 20)]
        [InlineData(EventBase.POL_POS_ONLY, 10)]
        [InlineData(EventBase.POL_NEG_ONLY, 10)]
        public void View_ListsAndDrawsTheWindowWithThePolarityFilter(int polarity, int listed) {
            var body = Series(EventBase.FMT_EVT30);
            var ev = Open(EventBase.FMT_EVT30, body);
            View(ev, body, 3100, 4100, polarity);

            // 3100..4099 holds k 30..49, which is ten odd and ten even events. These counts stay
            // the same under every filter; only the list and the image follow the filter.
            Assert.Equal(10, ev.numPosEvent);
            Assert.Equal(10, ev.numNegEvent);
            Assert.Equal(listed, ev.eventList.Count);
            // No area is selected and each event has its own x, so each listed event is one
            // unselected pixel.
            Assert.Equal(listed, Drawn(ev, 0));
            Assert.All(ev.eventList, e => Assert.InRange(e.t, 3100UL, 4099UL));
            if (polarity == EventBase.POL_POS_ONLY) Assert.All(ev.eventList, e => Assert.Equal(1, e.p));
            if (polarity == EventBase.POL_NEG_ONLY) Assert.All(ev.eventList, e => Assert.Equal(0, e.p));
        }

        [Theory]
        [InlineData(EventBase.FMT_EVT20)]
        [InlineData(EventBase.FMT_EVT21)]
        [InlineData(EventBase.FMT_EVT30)]
        public void View_AfterAWindowThatStoppedEarly_DecodesAsAFreshDecoder(int format) {
            var body = Series(format);
            var ev = Open(format, body);
            // This window stops at 4000, partway through the series, and the next window must
            // decode as if that run had not happened.
            View(ev, body, 3100, 4000, EventBase.POL_BOTH);
            View(ev, body, 3500, 3700, EventBase.POL_BOTH);

            var fresh = Open(format, body);
            View(fresh, body, 3500, 3700, EventBase.POL_BOTH);
            // Requiring a non-empty list stops two empty lists from passing; 3500..3699 holds four
            // events.
            Assert.NotEmpty(fresh.eventList);
            Assert.Equal(Listed(fresh), Listed(ev));
        }

        [Fact]
        public void Select_CountsTheEventsDrawnAsSelected_VectorsIncluded() {
            var body = Series(EventBase.FMT_EVT30);
            var ev = Open(EventBase.FMT_EVT30, body);
            // x 105..108 are the single events k=95..98, x 109, 120 and 121 the last vectors'.
            ev.setSelectedArea(105, 0, 121, 100);
            // 6100..6599 holds k 90..99. Inside the area are k 95 and 97 (positive), k 96 and 98
            // (negative), and the last event's x 109, 120 and 121 (positive), which makes 5 and 2
            // with x 121 counted as inside.
            View(ev, body, 6100, 6600, EventBase.POL_BOTH);

            Assert.Equal(Drawn(ev, EventBase.ATTR_SELECTED), ev.numSelectedPosEvent + ev.numSelectedNegEvent);
            Assert.Equal(5, ev.numSelectedPosEvent);
            Assert.Equal(2, ev.numSelectedNegEvent);
        }

        [Theory]
        [InlineData(0x00)]
        [InlineData(0x80)]
        public void Open_Evt30PastThe24BitWrap_KeepsTheEndTimeAndSeeksIntoTheLaterPart(int lastVect8) {
            var b = new Body();
            // Time30 keeps only 24 bits, which wrap at 16777216us, so times from k 64 (17s) on are
            // stored wrapped.
            for (int k=0; k<=78; k++) {
                ulong t = 1000000 + 250000 * (ulong)k;     // 1s .. 20.5s
                b.Time30(t);
                if (k < 78) b.Event30(k, 30, k % 2);
                else b.Vector30(k, 30, 1, 0x3, lastVect8);
            }
            // The body ends on the VECT_12 word when lastVect8 is 0, or on a VECT_8 word with bit
            // 7 when it is 0x80, and the end time must be 20.5s in both cases.
            var body = b.ToArray();
            var ev = Open(EventBase.FMT_EVT30, body);
            Assert.Equal(1000000UL, ev.beginTime);
            Assert.Equal(20500000UL, ev.lastTime);

            // 18000000 is k 68, past the wrap, so the seek must reach the later part and find only
            // x 68.
            View(ev, body, 18000000, 18000100, EventBase.POL_BOTH);
            var e = Assert.Single(ev.eventList);
            Assert.Equal(68, e.x);
            Assert.Equal(18000000UL, e.t);
        }

        [Theory]
        [InlineData(EventBase.FMT_EVT20)]
        [InlineData(EventBase.FMT_EVT21)]
        [InlineData(EventBase.FMT_EVT30)]
        public void Open_IndexBuiltInTwoChunks_SeeksAsOneBuiltAtOnce(int format) {
            var body = Series(format);
            // Each body has an even length, so the +1 splits the data inside a word: EVT 2.0's 800
            // bytes split at 401.
            int half = body.Length / 2 + 1;
            var ev = new EventBase(EventBase.FMT_EVT30);
            ev.resetDecoder(format);
            ev.clearIndex();
            ev.generateIndex(body, 0, half);
            ev.generateIndex(body, half, body.Length - half);
            // 3100..3199 holds the events at 3100 and 3150.
            View(ev, body, 3100, 3200, EventBase.POL_BOTH);

            var whole = Open(format, body);
            View(whole, body, 3100, 3200, EventBase.POL_BOTH);
            Assert.Equal(Listed(whole), Listed(ev));
        }

        [Fact]
        public void View_Evt30WithNoIndexEntry_SeeksFarPastTheStartFromByteZero() {
            // Events before any time word leave beginTime at 0, so no index entry is written.
            var body = new Body().Event30(1, 2, 1).Event30(3, 4, 0).ToArray();
            var ev = Open(EventBase.FMT_EVT30, body);
            Assert.Equal(0, ev.numIndex);

            // The window starts far past any time in the body, yet the expected list keeps both
            // events at t 0.
            View(ev, body, 200000000, 200000100, EventBase.POL_BOTH);
            Assert.Equal("0:1,2,1 0:3,4,0", Listed(ev));
        }
    }
}
