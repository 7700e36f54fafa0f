/*
 * Decodes raw event byte streams in three word layouts (4-byte, 8-byte and 16-bit words, chosen by
 * format) into an event list, a 640x480 polarity image and event counts. The work has two phases.
 * generateIndex scans the stream in chunks, extends the wrapping time into currTime, and records
 * one slot per 100 time units after beginTime: the byte offset of a word and the decoder state
 * after it. decodeUntilTime then finds the slot for timeFrom, restores that state and decodes
 * forward until currTime reaches timeTo. Both phases share e, currTime, prevData and byteCnt, so
 * no decode may run between two generateIndex chunks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EBEditor {
    /// <summary>
    /// Holds one decoder's whole state. Decoding draws on top of image, so callers clear it with
    /// clearImage or moveImage between frames.
    /// </summary>
    public class EventBase {
        /// <summary>
        /// x and y are pixel coordinates and p is 0 or 1 for the two polarities; ATTR_NONE appears
        /// only in the initial index slot. As the running decoder state, t holds the partial time
        /// word that updateTime_24 and updateTime_34 extend.
        /// </summary>
        public class Event {
            public ushort x;
            public ushort y;
            public byte p;
            public ulong t;
            public Event() {
                x = 0;
                y = 0;
                p = 0;
                t = 0;
            }
            /// <summary>
            /// Field-by-field copy, used where a second cursor must move apart from e, as in
            /// decodeSub_21, where e_based walks x while e keeps the base.
            /// </summary>
            public void copy(Event e) {
                this.x = e.x;
                this.y = e.y;
                this.p = e.p;
                this.t = e.t;
            }
        }

        /// <summary>
        /// Decoder snapshot after one word: idx is the byte offset where that word starts, or -1
        /// for an empty slot. x, y, p and the extended time t restore e and currTime when decoding
        /// resumes there.
        /// </summary>
        public struct Index {
            public int idx;
            public ushort x;
            public ushort y;
            public byte p;
            public ulong t;
        }

        /// <summary>
        /// Extended time: the bits above the format's time width form a counter that goes up by one
        /// on each detected wrap.
        /// </summary>
        public ulong currTime;
        /// <summary>
        /// beginTime is where slot 0 starts and lastTime is the latest time seen after counting
        /// began; only the indexSub methods set them, and clearIndex zeroes them.
        /// </summary>
        public ulong beginTime;
        public ulong lastTime;
        /// <summary>
        /// Indexed [y,x]. Each cell is ATTR_NONE or the polarity of the last event drawn there,
        /// with ATTR_SELECTED or-ed in when that event lay inside the selection.
        /// </summary>
        public byte[,] image;
        public List<Event> eventList;

        public const int FMT_EVT20 = 0;
        public const int FMT_EVT21 = 1;
        public const int FMT_EVT30 = 2;
        /// <summary>
        /// The constructor and resetDecoder overwrite this initial value. With an unknown value
        /// both dispatchers do nothing.
        /// </summary>
        public int format = FMT_EVT30;

        public const int IMG_WIDTH = 640;
        public const int IMG_HEIGHT = 480;

        /// <summary>
        /// ATTR_POSITIVE and ATTR_NEGATIVE equal the p values that updateImage stores directly, so
        /// a selected positive pixel is 0x03 and a selected negative one 0x02.
        /// </summary>
        public const byte ATTR_POSITIVE = 0x01;
        public const byte ATTR_NEGATIVE = 0x00;
        public const byte ATTR_SELECTED = 0x02;
        public const byte ATTR_NONE     = 0xFF;

        /// <summary>
        /// Polarity filter for the decoders: it limits what addEvent keeps and what updateImage
        /// draws, but addNumEvent counts both polarities either way.
        /// </summary>
        public const int POL_BOTH = 0;
        public const int POL_POS_ONLY = 1;
        public const int POL_NEG_ONLY = 2;

        /// <summary>
        /// Order matters: each buffer is allocated before the call that fills it, and indexArray
        /// and maxIndex must be set before clearIndex, which loops up to maxIndex.
        /// </summary>
        public EventBase(int format) {
            this.image = new byte[IMG_HEIGHT,IMG_WIDTH];
            this.clearImage();
            this.eventList = new List<Event>();
            this.purgeEvent();
            this.resetDecoder(format);
            this.indexArray = new Index[INDEX_SIZE_UNIT];
            this.maxIndex = INDEX_SIZE_UNIT;
            this.clearIndex();
            this.clearSelectedArea();
        }
        public void clearImage() {
            for (int y=0; y<IMG_HEIGHT; y++) {
                for (int x=0; x<IMG_WIDTH; x++) {
                    this.image[y,x] = ATTR_NONE;
                }
            }
        }
        /// <summary>
        /// dest must be at least IMG_HEIGHT by IMG_WIDTH, or indexing throws; the source image is
        /// left unchanged.
        /// </summary>
        public void copyImage(byte[,] dest) {
            for (int y=0; y<IMG_HEIGHT; y++) {
                for (int x=0; x<IMG_WIDTH; x++) {
                    dest[y,x] = this.image[y,x];
                }
            }
        }
        /// <summary>
        /// Copies as copyImage does, then resets each source pixel to ATTR_NONE, so the next decode
        /// draws on a blank image.
        /// </summary>
        public void moveImage(byte[,] dest) {
            for (int y=0; y<IMG_HEIGHT; y++) {
                for (int x=0; x<IMG_WIDTH; x++) {
                    dest[y,x] = this.image[y,x];
                    this.image[y,x] = ATTR_NONE;
                }
            }
        }

        /// <summary>
        /// Returns how many events were dropped. Each decodeUntilTime_* calls it first, so
        /// eventList holds only the latest decode's events.
        /// </summary>
        public int purgeEvent() {
            int count = this.eventList.Count();
            this.eventList.Clear();
            return count;
        }
        /// <summary>
        /// Stores a fresh Event rather than the argument, because the decoders keep changing e and
        /// e_based after this call.
        /// </summary>
        public void addEvent(Event e, int polarity) {
            if (polarity == POL_POS_ONLY && e.p == 0) return;
            if (polarity == POL_NEG_ONLY && e.p == 1) return;
            Event e1 = new Event();
            e1.p = e.p;
            e1.x = e.x;
            e1.y = e.y;
            // The extended time, since e.t holds only the format's low 24 or 34 bits.
            e1.t = this.currTime;
            this.eventList.Add(e1);
        }
        /// <summary>
        /// Starts a new stream: clears the carried partial word and the extended time, and replaces
        /// e and e_based with fresh objects. The index and counts are left alone; clearIndex resets
        /// those.
        /// </summary>
        public void resetDecoder(int format) {
            this.format = format;
            this.prevData = 0;
            this.byteCnt = 0;
            this.currTime = 0;
            this.e = new Event();
            this.e_based = new Event();
        }
        /// <summary>
        /// Bounds are inclusive at both ends and affect only later updateImage and addNumEvent
        /// calls; pixels already drawn keep their marks. If min is above max, nothing matches.
        /// </summary>
        public void setSelectedArea(ushort minX, ushort minY, ushort maxX, ushort maxY) {
            this.min_x = minX;
            this.min_y = minY;
            this.max_x = maxX;
            this.max_y = maxY;
            this.bSelected = true;
        }
        /// <summary>
        /// Only the flag drops. The bounds stay and are ignored while bSelected is false.
        /// </summary>
        public void clearSelectedArea() {
            this.bSelected = false;
        }

        ////////////////////////////////////////////////////////////////
        #region Decode Event Data
        ////////////////////////////////////////////////////////////////

        private const uint EVT20_MASK     = 0xF0000000;
        /// <summary>
        /// The top nibble of each 4-byte word picks one of these commands.
        /// </summary>
        private const uint EVT20_OFF      = 0x00000000;
        private const uint EVT20_ON       = 0x10000000;
        private const uint EVT20_TIME_HIGH= 0x80000000;
        private const uint EXT20_TRIGGER  = 0xA0000000;
        private const uint EXT20_OTHERS   = 0xE0000000;
        private const uint EXT20_CONTINUED= 0xF0000000;

        /// <summary>
        /// Event word fields: 6 low time bits at 22..27, an 11-bit x at 11..21 and an 11-bit y at
        /// 0..10. A time-high word carries 28 bits at 0..27 that go above those 6, for a 34-bit
        /// time.
        /// </summary>
        private const uint EVT20_TIME_MASK= 0x0FC00000;
        private const int  EVT20_TIME_SFT = 22;
        private const uint EVT20_X_MASK   = 0x003FF800;
        private const int  EVT20_X_SFT    = 11;
        private const uint EVT20_Y_MASK   = 0x000007FF;
        private const int  EVT20_Y_SFT    = 0;
        private const uint EVT20_HTIM_MASK= 0x0FFFFFFF;
        private const int  EVT20_HTIM_SFT = 0;

        /// <summary>
        /// Same command nibble and fields as the 4-byte layout, moved up 32 bits; the low 32 bits
        /// are a mask of events at x, x+1 ... x+31.
        /// </summary>
        private const ulong EVT21_MASK     = 0xF000000000000000;
        private const ulong EVT21_NEG      = 0x0000000000000000;
        private const ulong EVT21_POS      = 0x1000000000000000;
        private const ulong EVT21_TIME_HIGH= 0x8000000000000000;
        private const ulong EXT21_TRIGGER  = 0xA000000000000000;

        private const ulong EVT21_TIME_MASK= 0x0FC0000000000000;
        private const int  EVT21_TIME_SFT = 54;
        private const ulong EVT21_X_MASK   = 0x003FF80000000000;
        private const int  EVT21_X_SFT    = 43;
        private const ulong EVT21_Y_MASK   = 0x000007FF00000000;
        private const int  EVT21_Y_SFT    = 32;
        private const ulong EVT21_V_MASK   = 0x00000000FFFFFFFF;
        private const int  EVT21_V_SFT    = 0;
        private const ulong EVT21_HTIM_MASK= 0x0FFFFFFF00000000;
        private const int  EVT21_HTIM_SFT = 32;

        /// <summary>
        /// 16-bit words: the top nibble is the command and the low 12 bits its payload. CONTINUED_4
        /// and CONTINUED_12 re-run the previous command with new payload bits.
        /// </summary>
        private const ushort EVT30_MASK = 0xF000;
        private const ushort EVT_ADDR_Y = 0x0000;
        private const ushort EVT_ADDR_X = 0x2000;
        private const ushort VECT_BASE_X= 0x3000;
        private const ushort VECT_12    = 0x4000;
        private const ushort VECT_8     = 0x5000;
        private const ushort EVT_TIME_LOW=0x6000;
        private const ushort CONTINUED_4= 0x7000;
        private const ushort EVT_TIME_HIGH=0x8000;
        private const ushort EXT_TRIGGER=0xA000;
        private const ushort OTHERS     =0xE000;
        private const ushort CONTINUED_12=0xF000;

        Event e;    // current event
        /// <summary>
        /// Cursor for vector words: it starts at the base x and moves one column per mask bit.
        /// </summary>
        Event e_based;
        /// <summary>
        /// Bytes are gathered little-endian, the first byte into bits 0..7, until byteCnt reaches
        /// the word size.
        /// </summary>
        ulong prevData;
        int byteCnt;
        /// <summary>
        /// prev_cmd is the last command that was not a continuation, which CONTINUED_4 and
        /// CONTINUED_12 replay; resetDecoder leaves it as it is.
        /// </summary>
        ushort curr_cmd;
        ushort prev_cmd;

        /// <summary>
        /// The selected counts tally only events inside the rectangle while bSelected is true. They
        /// reset with the other counts in clearIndex and at the start of each decodeUntilTime_*.
        /// </summary>
        public bool bSelected;
        public ushort min_x;
        public ushort min_y;
        public ushort max_x;
        public ushort max_y;
        public int numSelectedPosEvent;
        public int numSelectedNegEvent;

        /// <summary>
        /// Draws only events inside IMG_WIDTH x IMG_HEIGHT, and a later event overwrites an earlier
        /// one on the same pixel. Example: p 1 inside the selection stores 0x03, outside it 0x01.
        /// </summary>
        private void updateImage(Event e, int polarity) {
            if (polarity == POL_POS_ONLY && e.p == 0) return;
            if (polarity == POL_NEG_ONLY && e.p == 1) return;
            if (e.x < IMG_WIDTH && e.y < IMG_HEIGHT) {
                if (bSelected && e.x >= min_x && e.x <= max_x && e.y >= min_y && e.y <= max_y)
                    this.image[e.y,e.x] = (byte)(e.p | ATTR_SELECTED);
                else
                    this.image[e.y,e.x] = e.p;
            }
        }
        /// <summary>
        /// A larger t replaces the low 34 bits. A t more than 0x8000 below the current low bits
        /// counts as a wrap and raises the upper part by one. Anything in between, an equal value
        /// included, leaves currTime as is. Example: low bits 0x3FFFFFF00, upper 0 and t 0x40 give
        /// (1&lt;&lt;34)|0x40.
        /// </summary>
        private void updateTime_34(ulong t) {
            long t0, t1;
            t0 = (long)(this.currTime & 0x00000003ffffffff);
            t1 = (long)(this.currTime >> 34);
            if ((long)t > t0) {
                this.currTime = ((ulong)t1 << 34) | t;
            } else if ((long)t < t0 - 0x00008000) {
                this.currTime = ((ulong)(t1+1) << 34) | t;
            }
        }
        /// <summary>
        /// Same rule for the 24-bit time of the 16-bit format. Example: currTime 0x1FFFF00 (upper
        /// 1, low 0xFFFF00) and t 0x100 give 0x2000100.
        /// </summary>
        private void updateTime_24(uint t) {
            int t0, t1;
            t0 = (int)(this.currTime & 0x00ffffff);
            t1 = (int)(this.currTime >> 24);
            if (t > t0) {
                this.currTime = ((ulong)t1 << 24) | t;
            } else if (t < t0 - 0x00008000) {
                this.currTime = ((ulong)(t1+1) << 24) | t;
            }
        }

        /// <summary>
        /// Applies one 4-byte word to e, currTime, the counts, eventList and image. It returns true
        /// only after the word is fully applied, so the event whose time reaches timeLimit is still
        /// kept.
        /// </summary>
        public bool decodeSub_20(uint data, ulong timeLimit, int polarity) {
            uint cmd;

            cmd = data & EVT20_MASK;
            switch (cmd) {
            case EVT20_OFF:
                // Keeps bits 6..33 from the last time-high word and replaces the 6 low bits;
                // updateTime_34 then extends the result.
                this.e.t = (this.e.t & 0x00000003FFFFFFC0) | ((data & EVT20_TIME_MASK) >> EVT20_TIME_SFT);
                this.updateTime_34(this.e.t);
                e.x = (ushort)((data & EVT20_X_MASK) >> EVT20_X_SFT);
                e.y = (ushort)((data & EVT20_Y_MASK) >> EVT20_Y_SFT);
                e.p = 0;
                this.addNumEvent(1, 1, this.e);
                this.addEvent(this.e, polarity);
                this.updateImage(e, polarity);
                break;
            case EVT20_ON:
                this.e.t = (this.e.t & 0x00000003FFFFFFC0) | ((data & EVT20_TIME_MASK) >> EVT20_TIME_SFT);
                this.updateTime_34(this.e.t);
                e.x = (ushort)((data & EVT20_X_MASK) >> EVT20_X_SFT);
                e.y = (ushort)((data & EVT20_Y_MASK) >> EVT20_Y_SFT);
                e.p = 1;
                this.addNumEvent(1, 1, this.e);
                this.addEvent(e, polarity);
                this.updateImage(e, polarity);
                break;
            case EVT20_TIME_HIGH:
                // Sets bits 6..33 and clears the 6 low bits until the next event word fills them.
                this.e.t = (ulong)(data & EVT20_HTIM_MASK) << 6;
                this.updateTime_34(this.e.t);
                break;
            case EXT20_CONTINUED:
                break;
            case EXT20_OTHERS:
            case EXT20_TRIGGER:
            default:
                break;
            }
            if (this.currTime >= timeLimit) return true;
            return false;
        }

        /// <summary>
        /// Maps a time to its 100-unit slot, clamped to the last filled slot numIndex-1. Example:
        /// beginTime 1000 and t 5250 give slot 42 when numIndex is above 42. With numIndex 0 the
        /// clamp gives -1, which the last line turns into 0.
        /// </summary>
        private int timeToOffset(ulong t) {
            if (t < this.beginTime) return 0;
            ulong span = (t - this.beginTime) / 100;
            int offset = (span >= (ulong)this.numIndex) ? this.numIndex-1 : (int)span;
            return (offset < 0) ? 0 : offset;
        }

        /// <summary>
        /// Decoding starts at the slot at or before timeFrom. Nothing below compares against
        /// timeFrom, so events between the slot's time and timeFrom are decoded and drawn too.
        /// </summary>
        public void decodeUntilTime_20(byte[] rawData, ulong timeFrom, ulong timeTo, int polarity) {
            int offset;
            if (rawData == null || timeFrom > timeTo) return;
            this.numPosEvent = 0;
            this.numNegEvent = 0;
            this.numSelectedPosEvent = 0;
            this.numSelectedNegEvent = 0;
            this.purgeEvent();
            offset = this.timeToOffset(timeFrom);
            int pointer;
            pointer = this.indexArray[offset].idx;
            // Empty slots (-1) are skipped backwards to the nearest filled one; if none is found,
            // decoding starts at byte 0 from slot 0's state.
            while (pointer < 0) {
                if (offset == 0) {
                    pointer = 0;
                    break;
                }
                offset--;
                pointer = this.indexArray[offset].idx;
            }
            this.e.x = this.indexArray[offset].x;
            this.e.y = this.indexArray[offset].y;
            this.e.p = this.indexArray[offset].p;
            // e.t keeps only the 34 bits a word can update, while currTime takes the full extended
            // time, so later wraps add to the right upper part.
            this.e.t = this.indexArray[offset].t & 0x00000003ffffffff;
            this.currTime = this.indexArray[offset].t;
            this.prevData = 0;
            this.byteCnt = 0;
            // Starting at pointer assumes it falls on a word boundary, which the index offsets do.
            // A trailing partial word at the end of the data is ignored.
            for (int i=pointer; i<rawData.Length; i++) {
                this.prevData |= (ulong)rawData[i] << (this.byteCnt*8);
                this.byteCnt++;
                if (this.byteCnt >= 4) {
                    if (decodeSub_20((uint)this.prevData, timeTo, polarity)) {
                        return;
                    }
                    this.prevData = 0;
                    this.byteCnt = 0;
                }
            }
        }

        /// <summary>
        /// Works as decodeSub_20 does, but one event word can yield up to 32 events: bit i of the
        /// low 32 bits marks an event at x+i on row y. Example: mask 0x5 at x 100 gives events at x
        /// 100 and 102.
        /// </summary>
        public bool decodeSub_21(ulong data, ulong timeLimit, int polarity) {
            ulong cmd;

            cmd = data & EVT21_MASK;
            switch (cmd) {
            case EVT21_NEG:
                this.e.t = (this.e.t & 0x00000003FFFFFFC0) | ((data & EVT21_TIME_MASK) >> EVT21_TIME_SFT);
                this.updateTime_34(this.e.t);
                e.x = (ushort)((data & EVT21_X_MASK) >> EVT21_X_SFT);
                e.y = (ushort)((data & EVT21_Y_MASK) >> EVT21_Y_SFT);
                e.p = 0;
                // e_based walks x across the mask so e keeps the base x; addNumEvent gets the same
                // mask and adds i to x itself.
                this.e_based.copy(e);
                this.addNumEvent((uint)data, 32, e);
                for (int i=0; i<32; i++) {
                    if ((data & (1UL<<i)) != 0) {
                        this.addEvent(e_based, polarity);
                        this.updateImage(e_based, polarity);
                    }
                    this.e_based.x++;
                }
                break;
            case EVT21_POS:
                this.e.t = (this.e.t & 0x00000003FFFFFFC0) | ((data & EVT21_TIME_MASK) >> EVT21_TIME_SFT);
                this.updateTime_34(this.e.t);
                e.x = (ushort)((data & EVT21_X_MASK) >> EVT21_X_SFT);
                e.y = (ushort)((data & EVT21_Y_MASK) >> EVT21_Y_SFT);
                e.p = 1;
                this.e_based.copy(e);
                this.addNumEvent((uint)data, 32, e);
                for (int i=0; i<32; i++) {
                    if ((data & (1UL<<i)) != 0) {
                        this.addEvent(e_based, polarity);
                        this.updateImage(e_based, polarity);
                    }
                    this.e_based.x++;
                }
                break;
            case EVT21_TIME_HIGH:
                this.e.t = ((data & EVT21_HTIM_MASK) >> EVT21_HTIM_SFT) << 6;
                this.updateTime_34(this.e.t);
                break;
            case EXT21_TRIGGER:
            default:
                break;
            }
            if (currTime >= timeLimit) return true;
            return false;
        }

        /// <summary>
        /// Same procedure as decodeUntilTime_20 with 8-byte words.
        /// </summary>
        public void decodeUntilTime_21(byte[] rawData, ulong timeFrom, ulong timeTo, int polarity) {
            int offset;
            if (rawData == null || timeFrom > timeTo) return;
            this.numPosEvent = 0;
            this.numNegEvent = 0;
            this.numSelectedPosEvent = 0;
            this.numSelectedNegEvent = 0;
            this.purgeEvent();
            offset = this.timeToOffset(timeFrom);
            int pointer;
            pointer = this.indexArray[offset].idx;
            while (pointer < 0) {
                if (offset == 0) {
                    pointer = 0;
                    break;
                }
                offset--;
                pointer = this.indexArray[offset].idx;
            }
            this.e.x = this.indexArray[offset].x;
            this.e.y = this.indexArray[offset].y;
            this.e.p = this.indexArray[offset].p;
            this.e.t = this.indexArray[offset].t & 0x00000003ffffffff;
            this.currTime = this.indexArray[offset].t;
            this.prevData = 0;
            this.byteCnt = 0;
            for (int i=pointer; i<rawData.Length; i++) {
                this.prevData |= (ulong)rawData[i] << (this.byteCnt*8);
                this.byteCnt++;
                if (this.byteCnt >= 8) {
                    if (decodeSub_21(this.prevData, timeTo, polarity)) {
                        return;
                    }
                    this.prevData = 0;
                    this.byteCnt = 0;
                }
            }
        }

        /// <summary>
        /// Handles one 16-bit word. Here the time limit is checked only on time words, so decoding
        /// stops as soon as a time word reaches timeLimit, before any event at that time.
        /// </summary>
        public bool decodeSub_30(ushort data, ulong timeLimit, int polarity) {
            curr_cmd = (ushort)(data & EVT30_MASK);
            switch (curr_cmd) {
            case EVT_ADDR_Y:
                // The row stays in e.y and applies to every later x or vector word until the next
                // row word.
                e.y = (ushort)(data & 0x7FF);
                this.prev_cmd = curr_cmd;
                break;
            case EVT_ADDR_X:
                // Bit 11 is the polarity and the low 11 bits are x; each such word is one event on
                // row e.y.
                e.p = ((data & 0x0800) != 0) ? (byte)1: (byte)0;
                e.x = (ushort)(data & 0x07FF);
                this.addEvent(e, polarity);
                this.updateImage(e, polarity);
                this.addNumEvent(1, 1, e);
                this.prev_cmd = curr_cmd;
                break;
            case VECT_BASE_X:
                e.p = ((data & 0x0800) != 0) ? (byte)1: (byte)0;
                e.x = (ushort)(data & 0x07FF);
                // Assigns the reference, so e_based and e are the same object from here on. The
                // vector loops' x steps therefore also move e.x, and addNumEvent below sees the
                // base x through e.
                this.e_based = e;
                this.prev_cmd = curr_cmd;
                break;
            case VECT_12:
                // The low 12 bits mark events at base x + i, and the base moves 12 columns whether
                // or not any bit is set.
                this.addNumEvent(data, 12, e);
                for (int i=0; i<12; i++) {
                    if ((data & (1<<i)) != 0) {
                        this.addEvent(e_based, polarity);
                        this.updateImage(e_based, polarity);
                    }
                    this.e_based.x++;
                }
                this.prev_cmd = curr_cmd;
                break;
            case VECT_8:
                this.addNumEvent(data, 8, e);
                for (int i=0; i<8; i++) {
                    if ((data & (1<<i)) != 0) {
                        this.addEvent(e_based, polarity);
                        this.updateImage(e_based, polarity);
                    }
                    this.e_based.x++;
                }
                this.prev_cmd = curr_cmd;
                break;
            case EVT_TIME_LOW:
                // Keeps bits 12..23 from the last high word and sets bits 0..11; the mask 0xFFF000
                // drops anything above 24 bits.
                e.t = (e.t & 0xFFF000) | (uint)(data & 0x0FFF);
                this.updateTime_24((uint)e.t);
                if (this.currTime >= timeLimit) return true;
                this.prev_cmd = curr_cmd;
                break;
            case EVT_TIME_HIGH:
                // Sets bits 12..23 and clears the low 12 until the next low-time word.
                e.t = (uint)((data & 0x0FFF) << 12);
                this.updateTime_24((uint)e.t);
                if (this.currTime >= timeLimit) return true;
                this.prev_cmd = curr_cmd;
                break;
            case CONTINUED_4:
                // Re-runs the previous command with this payload: after VECT_12, a CONTINUED_12
                // word 0xF0AB decodes as 0x40AB. CONTINUED_4 passes on only 4 bits.
                if (decodeSub_30((ushort)(this.prev_cmd | (data & 0x000F)), timeLimit, polarity)) return true;
                break;
            case CONTINUED_12:
                if (decodeSub_30((ushort)(this.prev_cmd | (data & 0x0FFF)), timeLimit, polarity)) return true;
                break;
            case EXT_TRIGGER:
                this.prev_cmd = curr_cmd;
                break;
            case OTHERS:
                this.prev_cmd = curr_cmd;
                break;
            default:
                break;
            }
            return false;
        }
        /// <summary>
        /// Same procedure as decodeUntilTime_20 with 2-byte words; the restored e.t is cut to 24
        /// bits.
        /// </summary>
        public void decodeUntilTime_30(byte[] rawData, ulong timeFrom, ulong timeTo, int polarity) {
            int offset;
            if (rawData == null || timeFrom > timeTo) return;
            this.numPosEvent = 0;
            this.numNegEvent = 0;
            this.numSelectedPosEvent = 0;
            this.numSelectedNegEvent = 0;
            this.purgeEvent();
            offset = this.timeToOffset(timeFrom);
            int pointer;
            pointer = this.indexArray[offset].idx;
            while (pointer < 0) {
                if (offset == 0) {
                    pointer = 0;
                    break;
                }
                offset--;
                pointer = this.indexArray[offset].idx;
            }
            this.e.x = this.indexArray[offset].x;
            this.e.y = this.indexArray[offset].y;
            this.e.p = this.indexArray[offset].p;
            this.e.t = this.indexArray[offset].t & 0x0000000000ffffff;
            this.currTime = this.indexArray[offset].t;
            this.prevData = 0;
            this.byteCnt = 0;
            for (int i=pointer; i<rawData.Length; i++) {
                this.prevData |= (ulong)rawData[i] << (this.byteCnt*8);
                this.byteCnt++;
                if (this.byteCnt >= 2) {
                    if (decodeSub_30((ushort)this.prevData, timeTo, polarity)) {
                        return;
                    }
                    this.prevData = 0;
                    this.byteCnt = 0;
                }
            }
        }

        /// <summary>
        /// The index must have been built in the same format, since slot offsets and states depend
        /// on the word size.
        /// </summary>
        public void decodeUntilTime(byte[] rawData, ulong timeFrom, ulong timeTo, int polarity) {
            switch (this.format) {
            case FMT_EVT20:
                this.decodeUntilTime_20(rawData, timeFrom, timeTo, polarity);
                break;
            case FMT_EVT21:
                this.decodeUntilTime_21(rawData, timeFrom, timeTo, polarity);
                break;
            case FMT_EVT30:
                this.decodeUntilTime_30(rawData, timeFrom, timeTo, polarity);
                break;
            default:
                break;
            }
        }

        /// <summary>
        /// Counted bit by bit: they cover the whole indexed stream after generateIndex and only the
        /// decoded range after decodeUntilTime.
        /// </summary>
        public int numPosEvent;
        public int numNegEvent;

        /// <summary>
        /// Counts the set bits among the low n bits of d as events at (e.x+i, e.y) with polarity
        /// e.p; single events pass d 1 and n 1. Example: d 0x6, n 12 and e.x 10 count events at x
        /// 11 and 12. Only p values 0 and 1 are counted.
        /// </summary>
        private void addNumEvent(uint d, int n, Event e) {
            if (e.p == 1) {
                for (int i=0; i<n; i++) {
                    if ((d & (uint)(1<<i)) != 0) {
                        this.numPosEvent++;
                        if (bSelected && (e.x+i >= min_x && e.x+i <= max_x && e.y >= min_y && e.y <= max_y))
                            this.numSelectedPosEvent++;
                    }
                }
            } else if (e.p == 0) {
                for (int i=0; i<n; i++) {
                    if ((d & (uint)(1<<i)) != 0) {
                        this.numNegEvent++;
                        if (bSelected && (e.x+i >= min_x && e.x+i <= max_x && e.y >= min_y && e.y <= max_y))
                            this.numSelectedNegEvent++;
                    }
                }
            }
        }

        #endregion
        ////////////////////////////////////////////////////////////////

        ////////////////////////////////////////////////////////////////
        // Index generate
        ////////////////////////////////////////////////////////////////
        #region Generate Index
        ////////////////////////////////////////////////////////////////

        private const int INDEX_SIZE_UNIT = 1000000;
        /// <summary>
        /// Slot k covers times from beginTime + 100k. Slots below numIndex are filled, and those
        /// above up to maxIndex hold -1.
        /// </summary>
        public Index[] indexArray;
        public int numIndex;
        public int maxIndex;

        /// <summary>
        /// Resets the index, the stream times and the counts; decoder state is left to
        /// resetDecoder. Slot 0 points at byte 0 with zero state, so a lookup before any slot is
        /// filled starts at the beginning.
        /// </summary>
        public void clearIndex() {
            for (int i=0; i<this.maxIndex; i++) indexArray[i].idx = -1;
            this.indexArray[0].idx = 0;
            this.indexArray[0].x = 0;
            this.indexArray[0].y = 0;
            this.indexArray[0].p = ATTR_NONE;
            this.indexArray[0].t = 0;
            this.numIndex = 0;
            this.beginTime = 0;
            this.lastTime = 0;
            this.numPosEvent = 0;
            this.numNegEvent = 0;
            this.numSelectedPosEvent = 0;
            this.numSelectedNegEvent = 0;
        }

        /// <summary>
        /// Same word handling as decodeSub_20, without storing or drawing events.
        /// </summary>
        private void indexSub_20(uint data) {
            uint cmd;
            cmd = data & EVT20_MASK;
            switch (cmd) {
            case EVT20_OFF:
                this.e.t = (this.e.t & 0x00000003FFFFFFC0) | ((data & EVT20_TIME_MASK) >> EVT20_TIME_SFT);
                this.updateTime_34(this.e.t);
                e.x = (ushort)((data & EVT20_X_MASK) >> EVT20_X_SFT);
                e.y = (ushort)((data & EVT20_Y_MASK) >> EVT20_Y_SFT);
                e.p = 0;
                this.addNumEvent(1, 1, this.e);
                break;
            case EVT20_ON:
                this.e.t = (this.e.t & 0x00000003FFFFFFC0) | ((data & EVT20_TIME_MASK) >> EVT20_TIME_SFT);
                this.updateTime_34(this.e.t);
                e.x = (ushort)((data & EVT20_X_MASK) >> EVT20_X_SFT);
                e.y = (ushort)((data & EVT20_Y_MASK) >> EVT20_Y_SFT);
                e.p = 1;
                this.addNumEvent(1, 1, this.e);
                break;
            case EVT20_TIME_HIGH:
                this.e.t = (ulong)(data & EVT20_HTIM_MASK) << 6;
                this.updateTime_34(this.e.t);
                break;
            case EXT20_CONTINUED:
                break;
            case EXT20_OTHERS:
            case EXT20_TRIGGER:
            default:
                break;
            }
            // This check runs after the counts, so the first event word already updates lastTime,
            // and beginTime stays at the time of the word before it.
            if (this.numPosEvent == 0 && this.numNegEvent == 0)
                this.beginTime = this.currTime;
            else
                this.lastTime = this.currTime;
        }
        /// <summary>
        /// Fails for times before beginTime and for spans above int.MaxValue - INDEX_SIZE_UNIT.
        /// That cap keeps maxIndex + INDEX_SIZE_UNIT within int range in the growth loops.
        /// </summary>
        private bool indexOffset(out int offset) {
            offset = 0;
            if (this.currTime < this.beginTime) return false;
            ulong span = (this.currTime - this.beginTime) / 100;
            if (span > (ulong)(int.MaxValue - INDEX_SIZE_UNIT)) return false;
            offset = (int)span;
            return true;
        }

        /// <summary>
        /// Builds the time index for 4-byte words. It can be called on successive chunks, since
        /// partial words carry over in prevData and byteCnt. lastIdx resumes at the last filled
        /// slot.
        /// </summary>
        public void generateIndex_20(byte[] rawData, int from, int length) {
            int lastIdx = (this.numIndex > 0) ? this.numIndex-1 : 0;

            for (int i=from; i<from+length; i++) {
                this.prevData |= ((ulong)rawData[i] << (this.byteCnt * 8));
                this.byteCnt++;
                if (this.byteCnt >= 4) {
                    this.indexSub_20((uint)this.prevData);

                    int offset;
                    // A word with no usable slot still changes the state above; only its slot
                    // entry is skipped.
                    if (!this.indexOffset(out offset)) {
                        this.prevData = 0;
                        this.byteCnt = 0;
                        continue;
                    }
                    // Grows in steps of INDEX_SIZE_UNIT and marks new slots empty. Example: offset
                    // 2,500,000 with maxIndex 1,000,000 takes two steps, up to 3,000,000.
                    while (offset >= this.maxIndex) {
                        Array.Resize(ref this.indexArray, this.maxIndex + INDEX_SIZE_UNIT);
                        for (int j=this.maxIndex; j<this.maxIndex+INDEX_SIZE_UNIT; j++) {
                            this.indexArray[j].idx = -1;
                        }
                        this.maxIndex += INDEX_SIZE_UNIT;
                    }
                    // Only the first word that lands in a slot is recorded, with the state after
                    // decoding it. Slots skipped since lastIdx get a copy of its entry, so a
                    // lookup inside a gap resumes at the earlier word.
                    if (this.indexArray[offset].idx < 0) {
                        for (int j=lastIdx; j<offset; j++) {
                            this.indexArray[j] = this.indexArray[lastIdx];
                        }
                        this.indexArray[offset].idx = i-3;  // 1 word decoded
                        this.indexArray[offset].x = this.e.x;
                        this.indexArray[offset].y = this.e.y;
                        this.indexArray[offset].p = this.e.p;
                        this.indexArray[offset].t = this.currTime;
                        lastIdx = offset;
                        this.numIndex = offset+1;
                    }
                    this.prevData = 0;
                    this.byteCnt = 0;
                }
            }
        }

        /// <summary>
        /// Same word handling as decodeSub_21 without events or drawing; the 32-bit mask goes to
        /// addNumEvent for counting.
        /// </summary>
        private void indexSub_21(ulong data) {
            ulong cmd;

            cmd = data & EVT21_MASK;
            switch (cmd) {
            case EVT21_NEG:
                this.e.t = (this.e.t & 0x00000003FFFFFFC0) | ((data & EVT21_TIME_MASK) >> EVT21_TIME_SFT);
                this.updateTime_34(this.e.t);
                e.x = (ushort)((data & EVT21_X_MASK) >> EVT21_X_SFT);
                e.y = (ushort)((data & EVT21_Y_MASK) >> EVT21_Y_SFT);
                e.p = 0;
                this.addNumEvent((uint)data, 32, e);
                break;
            case EVT21_POS:
                this.e.t = (this.e.t & 0x00000003FFFFFFC0) | ((data & EVT21_TIME_MASK) >> EVT21_TIME_SFT);
                this.updateTime_34(this.e.t);
                e.x = (ushort)((data & EVT21_X_MASK) >> EVT21_X_SFT);
                e.y = (ushort)((data & EVT21_Y_MASK) >> EVT21_Y_SFT);
                e.p = 1;
                this.addNumEvent((uint)data, 32, e);
                break;
            case EVT21_TIME_HIGH:
                this.e.t = ((data & EVT21_HTIM_MASK) >> EVT21_HTIM_SFT) << 6;
                this.updateTime_34(this.e.t);
                break;
            case EXT21_TRIGGER:
            default:
                break;
            }
            if (this.numPosEvent == 0 && this.numNegEvent == 0)
                this.beginTime = this.currTime;
            else
                this.lastTime = this.currTime;
        }
        /// <summary>
        /// Same procedure as generateIndex_20 with 8-byte words, so each word starts at i-7.
        /// </summary>
        public void generateIndex_21(byte[] rawData, int from, int length) {
            int lastIdx = (this.numIndex > 0) ? this.numIndex-1 : 0;

            for (int i=from; i<from+length; i++) {
                this.prevData |= ((ulong)rawData[i] << (this.byteCnt * 8));
                this.byteCnt++;
                if (this.byteCnt >= 8) {
                    this.indexSub_21(this.prevData);

                    int offset;
                    if (!this.indexOffset(out offset)) {
                        this.prevData = 0;
                        this.byteCnt = 0;
                        continue;
                    }
                    while (offset >= this.maxIndex) {
                        Array.Resize(ref this.indexArray, this.maxIndex + INDEX_SIZE_UNIT);
                        for (int j=this.maxIndex; j<this.maxIndex+INDEX_SIZE_UNIT; j++) {
                            this.indexArray[j].idx = -1;
                        }
                        this.maxIndex += INDEX_SIZE_UNIT;
                    }
                    if (this.indexArray[offset].idx < 0) {
                        for (int j=lastIdx; j<offset; j++) {
                            this.indexArray[j] = this.indexArray[lastIdx];
                        }
                        this.indexArray[offset].idx = i-7;  // 1 word decoded
                        this.indexArray[offset].x = this.e.x;
                        this.indexArray[offset].y = this.e.y;
                        this.indexArray[offset].p = this.e.p;
                        this.indexArray[offset].t = this.currTime;
                        lastIdx = offset;
                        this.numIndex = offset+1;
                    }
                    this.prevData = 0;
                    this.byteCnt = 0;
                }
            }
        }

        /// <summary>
        /// Index pass for 16-bit words. It tracks time and counts without drawing.
        /// </summary>
        private void indexSub_30(ushort data) {
            this.curr_cmd = (ushort)(data & EVT30_MASK);
            switch (this.curr_cmd) {
            case EVT_ADDR_Y:
                this.e.y = (ushort)(data & 0x7FF);
                this.prev_cmd = this.curr_cmd;
                break;
            case EVT_ADDR_X:
                // Unlike the 4- and 8-byte passes, the begin and last times update before counting
                // here, so beginTime becomes the time of the first event word itself.
                if (this.numPosEvent == 0 && this.numNegEvent == 0) {
                    this.beginTime = this.currTime;
                } else {
                    this.lastTime = this.currTime;
                }
                this.e.p = ((data & 0x0800) != 0) ? (byte)1: (byte)0;
                this.e.x = (ushort)(data & 0x07FF);
                this.addNumEvent(1, 1, this.e);
                this.prev_cmd = this.curr_cmd;
                break;
            case VECT_BASE_X:
                this.e.p = ((data & 0x0800) != 0) ? (byte)1: (byte)0;
                this.e.x = (ushort)(data & 0x7FF);
                this.prev_cmd = this.curr_cmd;
                break;
            case VECT_12:
                if (this.numPosEvent == 0 && this.numNegEvent == 0) {
                    this.beginTime = this.currTime;
                } else {
                    this.lastTime = this.currTime;
                }
                // Counts against e.x, which this pass does not move after a vector.
                this.addNumEvent(data, 12, this.e);
                this.prev_cmd = this.curr_cmd;
                break;
            case VECT_8:
                if (this.numPosEvent == 0 && this.numNegEvent == 0) {
                    this.beginTime = this.currTime;
                } else {
                    this.lastTime = this.currTime;
                }
                this.addNumEvent(data, 8, this.e);
                this.prev_cmd = this.curr_cmd;
                break;
            case EVT_TIME_LOW:
                this.e.t = (this.e.t & 0xFFF000) | (uint)(data & 0x0FFF);
                this.updateTime_24((uint)this.e.t);
                this.prev_cmd = this.curr_cmd;
                break;
            case EVT_TIME_HIGH:
                this.e.t = (uint)((data & 0x0FFF) << 12);
                this.updateTime_24((uint)this.e.t);
                this.prev_cmd = this.curr_cmd;
                break;
            case CONTINUED_4:
                // Replays the previous command's payload, as decodeSub_30 does.
                this.indexSub_30((ushort)(this.prev_cmd | (data & 0x000F)));
                break;
            case CONTINUED_12:
                this.indexSub_30((ushort)(this.prev_cmd | (data & 0x0FFF)));
                break;
            case EXT_TRIGGER:
                this.prev_cmd = this.curr_cmd;
                break;
            case OTHERS:
                this.prev_cmd = this.curr_cmd;
                break;
            default:
                break;
            }
        }
        /// <summary>
        /// Same procedure as generateIndex_20 with 2-byte words.
        /// </summary>
        public void generateIndex_30(byte[] rawData, int from, int length) {
            int lastIdx = (this.numIndex > 0) ? this.numIndex-1 : 0;

            for (int i=from; i<from+length; i++) {
                this.prevData |= ((ulong)rawData[i] << (this.byteCnt * 8));
                this.byteCnt++;
                if (this.byteCnt > 1) {
                    this.indexSub_30((ushort)this.prevData);

                    int offset;     // 100us unit
                    // No slot is recorded while beginTime is still 0.
                    if (this.beginTime != 0 && this.indexOffset(out offset)) {
                        while (offset >= this.maxIndex) {
                            Array.Resize(ref this.indexArray, this.maxIndex + INDEX_SIZE_UNIT);
                            for (int j=this.maxIndex; j<this.maxIndex+INDEX_SIZE_UNIT; j++) {
                                this.indexArray[j].idx = -1;
                            }
                            this.maxIndex += INDEX_SIZE_UNIT;
                        }
                        if (this.indexArray[offset].idx < 0) {
                            for (int j=lastIdx; j<offset; j++) {
                                this.indexArray[j] = this.indexArray[lastIdx];
                            }
                            this.indexArray[offset].idx = i-1;  // 2 bytes per word
                            this.indexArray[offset].x = this.e.x;
                            this.indexArray[offset].y = this.e.y;
                            this.indexArray[offset].p = this.e.p;
                            this.indexArray[offset].t = this.currTime;
                            lastIdx = offset;
                            this.numIndex = offset+1;
                        }
                    }
                    this.prevData = 0;
                    this.byteCnt = 0;
                }
            }
        }

        /// <summary>
        /// Feed the stream's bytes in order, with from and length inside rawData. The format must
        /// stay the same between chunks, because prevData and byteCnt carry a partial word of the
        /// current width.
        /// </summary>
        public void generateIndex(byte[] rawData, int from, int length) {
            switch (this.format) {
            case FMT_EVT20:
                this.generateIndex_20(rawData, from, length);
                break;
            case FMT_EVT21:
                this.generateIndex_21(rawData, from, length);
                break;
            case FMT_EVT30:
                this.generateIndex_30(rawData, from, length);
                break;
            default:
                break;
            }
        }

        #endregion
        ////////////////////////////////////////////////////////////////
    }
}
