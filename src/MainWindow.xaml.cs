/*
 * Drives a WPF viewer for event recordings stored as .raw files: opening a file reads a text
 * header to pick the decoder format, loads the remaining bytes into rawData and has the shared
 * EventBase instance ev build an index over them. Two time bars and three sliders choose the time
 * window that updateView passes to ev.decodeUntilTime, and the resulting ev.image is painted pixel
 * by pixel into img_view. A mouse drag on the image sets a selected area in ev, and the event list
 * and CSV export can be limited to that area. A separate guide list, loaded from a CSV of
 * rectangles and time spans, is shown one entry per line, and moving the caret to a line jumps the
 * view to that entry's span and outlines its rectangle. Most handlers end by redrawing through the
 * same updateMainTimeBar, updateSubTimeBar and updateView calls.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.IO;

namespace EBEditor
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Holds the body of the raw file, the bytes after the header, all of which are decoded.
        /// </summary>
        byte[] rawData;
        /// <summary>
        /// Count of body bytes actually returned by the read in menu_open_Click; it bounds the
        /// range passed to ev.generateIndex and is shown as the file size.
        /// </summary>
        int rawDataLength;

        /// <summary>
        /// Full path of the last raw file chosen in the open dialog; it is set before the file is
        /// read, and saveAsCsv derives its default output name from it.
        /// </summary>
        string rawFilename;

        /// <summary>
        /// Labels for cb_eventKind; their positions must match SELECTED_EVENT (0) and
        /// DISPLAYED_EVENT (1), because the combo box's SelectedIndex is passed straight to
        /// viewAsCsv and saveAsCsv.
        /// </summary>
        string[] eventKindStr = { "選択範囲のイベント", "表示範囲のイベント" };

        /// <summary>
        /// イベント一覧リストのイベント種類
        /// </summary>
        private const int SELECTED_EVENT = 0;
        private const int DISPLAYED_EVENT = 1;

        /// <summary>
        /// ShortRectクラス
        /// </summary>
        public class shortRect
        {
            /// <summary>
            /// Corner coordinates: (sx, sy) is the start corner and (ex, ey) the end corner;
            /// updateRtbCursor outlines this rectangle on the image with a margin of 4 on each
            /// side.
            /// </summary>
            public short sx = 0;
            public short sy = 0;
            public short ex = 0;
            public short ey = 0;

            public shortRect(short sx, short sy, short ex, short ey)
            {
                this.sx = sx;
                this.sy = sy;
                this.ex = ex;
                this.ey = ey;
            }

            /// <summary>
            /// stringを解析して設定する
            /// </summary>
            /// <param name="s">"[sx.sy]-[ex.ey]"</param>
            public shortRect(string s)
            {
                // Parses the text between the first '[' and ']' as "x.y". For "[10.20]-[30.40]"
                // the first pair gives s1 = "10.20", so sx = 10 and sy = 20. A string without both
                // brackets leaves all four values at 0; a pair without a '.' makes Substring throw
                // and a non-number makes short.Parse throw, and btn_loadCsv_Click catches either.
                if (s.Contains("[") && s.Contains("]"))
                {
                    int start = s.IndexOf("[");
                    int end = s.IndexOf("]");

                    string s1 = s.Substring(start + 1, end - 1 - start);
                    sx = short.Parse(s1.Substring(0, s1.IndexOf(".")));
                    sy = short.Parse(s1.Substring(s1.IndexOf(".") + 1));

                    // The end corner is read from the text after the first '-', so
                    // "[10.20]-[30.40]" yields "[30.40]", giving ex = 30 and ey = 40.
                    string s2 = s.Substring(s.IndexOf("-") + 1);
                    start = s2.IndexOf("[");
                    end = s2.IndexOf("]");
                    s2 = s2.Substring(start + 1, end - 1 - start);
                    ex = short.Parse(s2.Substring(0, s2.IndexOf(".")));
                    ey = short.Parse(s2.Substring(s2.IndexOf(".") + 1));
                }
            }

        };


        /// <summary>
        /// shortPointクラス
        /// </summary>
        public class shortPoint
        {
            public short x = 0;
            public short y = 0;

            public shortPoint(short x, short y)
            {
                this.x = x;
                this.y = y;
            }
        };


        /// <summary>
        /// EBGuideクラス
        /// EyeBallで作成されるSceneListの要素に対応
        /// </summary>
        public class EbGuide
        {
            public int n;                       // 要素番号
            public shortRect rect;              // 位置
            public uint startTime;              // 開始時刻(ms)
            public uint term;                   // 期間(ms)
            public string comment;              // コメント

            public EbGuide(int n, shortRect rect, uint startTime, uint term, string comment)
            {
                this.n = n;
                // Stores a new shortRect with the same values, so later changes to the caller's
                // rect object do not reach this entry.
                this.rect = new shortRect(rect.sx, rect.sy, rect.ex, rect.ey);
                this.startTime = startTime;
                this.term = term;
                this.comment = comment;
            }

            /// <summary>
            /// Formats milliseconds as seconds plus a three-digit millisecond part, or as plain
            /// milliseconds: 2005 gives "2s005ms" and 999 gives "999ms".
            /// </summary>
            private string getTimeStrMS(uint t)
            {
                string s = "";
                int s_sec = 0;
                // The test is strictly greater, so exactly 1000 stays "1000ms" while 1001 becomes
                // "1s001ms".
                if (t > 1000)
                {
                    s_sec = (int)(t / 1000);
                    s = s_sec.ToString() + "s";
                    t -= (uint)(s_sec * 1000);
                }
                if (s_sec > 0)
                {
                    s += string.Format("{0:D3}", t) + "ms";
                }
                else
                {
                    s += t.ToString() + "ms";
                }
                return s;
            }

            public override string ToString()
            {
                string s = "";

                // Each entry renders as exactly one line ending in '\n'; updateRtbCursor maps a
                // caret's line number to the list index, so this one-line-per-entry rule must
                // hold. Columns are right-aligned by the width specifiers, and the term is padded
                // to 8 characters only when a comment follows it.
                if (comment.Length > 0)
                {
                    s = string.Format("{0,5} [{1,3}.{2,3}]-[{3,3}.{4,3}] {5,8} ({6,8}) {7}\n",
                                       n, rect.sx, rect.sy, rect.ex, rect.ey, getTimeStrMS(startTime), getTimeStrMS(term), comment);
                }
                else
                {
                    s = string.Format("{0,5} [{1,3}.{2,3}]-[{3,3}.{4,3}] {5,8} ({6})\n",
                                       n, rect.sx, rect.sy, rect.ex, rect.ey, getTimeStrMS(startTime), getTimeStrMS(term));
                }
                return s;
            }
        };


        /// <summary>
        /// eb::Guideのリスト、時間順にソートされていること
        /// </summary>
        public List<EbGuide> ebGuideList = new List<EbGuide>();

        /// <summary>
        /// EventBaseのインスタンス
        /// </summary>
        EventBase ev = new EventBase(EventBase.FMT_EVT30);


        /// <summary>
        /// 表示範囲時間幅リスト
        /// </summary>
        string[] viewRangeStr = { "100us", "200us", "500us", "1ms", "2ms", "5ms", "10ms", "20ms", "50ms", "100ms", "200ms", "500ms", "1s" };
        /// <summary>
        /// Window widths in microseconds, parallel to viewRangeStr: index 3 is "1ms" = 1000. The
        /// SelectedIndex of cb_viewRange indexes both arrays, and updateRtbCursor scans this one
        /// from index 3 upward.
        /// </summary>
        ulong[] viewRangeTime = { 100, 200, 500, 1000, 2000, 5000, 10*1000, 20*1000, 50*1000, 100*1000, 200*1000, 500*1000, 1000*1000 };

        /// <summary>
        /// ポジネガリスト
        /// </summary>
        string[] polarityStr = { "pos/neg", "posのみ", "negのみ" };


        /// <summary>
        /// Fills the combo boxes from the label arrays and selects the first entry of each, then
        /// draws both time bars once so they exist before any file is opened.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            InitalizeEventTab();
            InitializeGuideTab();

            cb_viewRange.Items.Clear();
            for (int i=0; i<viewRangeStr.Length; i++)
            {
                cb_viewRange.Items.Add(viewRangeStr[i]);
            }
            cb_viewRange.SelectedIndex = 0;

            cb_polarity.Items.Clear();
            for (int i = 0; i < polarityStr.Length; i++)
            {
                cb_polarity.Items.Add(polarityStr[i]);
            }
            cb_polarity.SelectedIndex = 0;

            updateMainTimeBar();
            updateSubTimeBar();
        }

        /// <summary>
        /// イベントタブを初期化する
        /// </summary>
        private void InitalizeEventTab()
        {
            cb_eventKind.Items.Clear();
            for (int i=0; i<eventKindStr.Length; i++)
            {
                cb_eventKind.Items.Add(eventKindStr[i]);
            }
            cb_eventKind.SelectedIndex = 0;
        }

        /// <summary>
        /// イベントを表示(．csv)する
        /// </summary>
        private void viewAsCsv(int eventKind)
        {
            // Lists events from ev.eventList as lines "t us (x,y) P|N" in a new FlowDocument in
            // rtb_event. For SELECTED_EVENT an event is listed only while ev.bSelected is set and
            // its x and y lie inside ev's selected bounds, both ends included; with no selection
            // nothing is listed. Any other kind lists every event. Polarity 0 prints N in blue,
            // any other value P in the dark color that updateView also uses for positive pixels.
            FlowDocument doc = new FlowDocument();
            Paragraph para = new Paragraph();

            Brush posColor = new SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 37, 52));
            Brush negColor = new SolidColorBrush(System.Windows.Media.Color.FromRgb(64, 126, 200));

            int numEvent = 0;   // 表示イベント数

            for (int i=0; i<ev.eventList.Count; i++)
            {
                EventBase.Event ee = ev.eventList[i];
                bool bDisp = false;

                // 表示すべきか決定する
                if (eventKind == SELECTED_EVENT)
                {
                    if (ev.bSelected)       // 選択中
                    {
                        if (ee.x>=ev.min_x && ee.x<=ev.max_x && ee.y>=ev.min_y && ee.y<=ev.max_y)
                        {
                            bDisp = true;
                        }
                    }
                }
                else
                {
                    bDisp = true;
                }

                // 表示する
                if (bDisp)
                {
                    string s = ee.p == 0 ? "N" : "P";
                    // The {0:#,0} format adds group separators, so t = 1234567 prints as
                    // "1,234,567us" with the current culture's separator.
                    Run run = new Run(string.Format("{0:#,0}us ({1},{2}) {3}\n", ee.t, ee.x, ee.y, s));
                    run.Foreground = ee.p == 0 ? negColor : posColor;
                    para.Inlines.Add(run);
                    numEvent++;
                }

                // Caps the document size. The check runs after each add, so the loop stops once
                // 5000 are shown.
                if (numEvent>=5000)
                {
                    tb_status.Text = "イベントが多いので先頭の5000個まで表示します";
                    break;
                }
            }

            doc.Blocks.Add(para);
            rtb_event.Document = doc;
        }

        /// <summary>
        /// イベントを表示する(ボタン)
        /// </summary>
        private void btn_showEvent_Click(object sender, RoutedEventArgs e)
        {
            viewAsCsv(cb_eventKind.SelectedIndex);
        }
        /// <summary>
        /// イベントを表示する(コンテキストメニュー)
        /// </summary>
        private void menu_showSelected_Click(object sender, RoutedEventArgs e)
        {
            viewAsCsv(SELECTED_EVENT);
        }
        private void menu_showDisplayed_Click(object sender, RoutedEventArgs e)
        {
            viewAsCsv(DISPLAYED_EVENT);
        }

        /// <summary>
        /// イベントをCSVファイルに保存する
        /// </summary>
        /// <param name="eventKind"></param>
        private void saveAsCsv(int eventKind)
        {
            var sdlg = new System.Windows.Forms.SaveFileDialog();
            // The default name is the raw file name with its directory and last extension removed.
            // Before a raw file is opened (rawFilename is only set in menu_open_Click) there is
            // nothing to save.
            if (rawFilename == null) return;
            // For a chosen path ending in "\rec01.raw", s becomes "rec01", and then
            // "rec01_displayed" or "rec01" with the selected-event suffix.
            string s = rawFilename.Substring(rawFilename.LastIndexOf("\\") + 1);
            s = s.Substring(0, s.LastIndexOf("."));
            if (eventKind == SELECTED_EVENT)
            {
                s = s + "_setected";
            }
            else if (eventKind == DISPLAYED_EVENT)
            {
                s = s + "_displayed";
            }
            sdlg.FileName = s;
            sdlg.Title = "イベントをCSVファイルに保存します";
            sdlg.Filter = "CSV (*.csv)|*.csv";
            sdlg.RestoreDirectory = true;
            sdlg.CheckFileExists = false;

            // Rows are written as "t,x,y,N|P" with no header line. An I/O error is shown in a
            // message box.
            if (sdlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // ファイルに保存する
                try
                {
                    var sw = new System.IO.StreamWriter(sdlg.FileName);


                    // Uses the same selection test as viewAsCsv but writes every matching event
                    // with no 5000 cap; numbers are written without group separators, so each row
                    // has exactly four comma-separated fields.
                    for (int i=0; i<ev.eventList.Count; i++)
                    {
                        EventBase.Event ee = ev.eventList[i];
                        bool bDisp = false;

                        // 保存すべきか決定する
                        if (eventKind == SELECTED_EVENT)
                        {
                            if (ev.bSelected)   // 選択中
                            {
                                if (ee.x >= ev.min_x && ee.x <= ev.max_x && ee.y >= ev.min_y && ee.y <= ev.max_y)
                                {
                                    bDisp = true;
                                }
                            }
                        }
                        else
                        {
                            bDisp = true;
                        }

                        // 保存する
                        if (bDisp)
                        {
                            var s2 = String.Format("{0},{1},{2},{3}", ee.t, ee.x, ee.y, ee.p == 0 ? "N" : "P");
                            sw.WriteLine(s2);
                        }
                    }

                    sw.Close();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "CSVファイルに保存できませんでした");
                }
            }
        }

        /// <summary>
        /// イベントをCSVファイルに保存する(ボタン)
        /// </summary>
        private void btn_saveCsv_Click(object sender, RoutedEventArgs e)
        {
            saveAsCsv(cb_eventKind.SelectedIndex);
        }
        /// <summary>
        /// イベントをCSVファイルに保存する(コンテキストメニュー)
        /// </summary>
        private void menu_csvSelected_Click(object sender, RoutedEventArgs e)
        {
            saveAsCsv(SELECTED_EVENT);
        }
        private void menu_csvDisplayed_Click(object sender, RoutedEventArgs e)
        {
            saveAsCsv(DISPLAYED_EVENT);
        }


        /// <summary>
        /// Labels for cb_guideSort; position i must match the SORT_BY_ constant with value i,
        /// because the selected index is passed to sortGuideList unchanged.
        /// </summary>
        string[] sortStr = { "番号順", "出現時間順", "出現期間(降順)", "出現期間(昇順)" };

        /// <summary>
        /// EBガイドタブを初期化する
        /// </summary>
        private void InitializeGuideTab()
        {
            cb_guideSort.Items.Clear();
            for (int i = 0; i < sortStr.Length; i++)
            {
                cb_guideSort.Items.Add(sortStr[i]);
            }
            cb_guideSort.SelectedIndex = 0;
        }

        // sort comparison
        private static int compareByOrder(EbGuide g1, EbGuide g2)
        {
            // Orders by the entry number n read from the file; the subtraction gives the negative,
            // zero or positive result that List.Sort expects.
            return g1.n - g2.n;
        }
        private static int compareByStartTime(EbGuide g1, EbGuide g2)
        {
            // Compares rather than subtracts, since the difference of two uint values would wrap
            // around instead of going negative.
            if (g1.startTime > g2.startTime) return 1;
            if (g1.startTime < g2.startTime) return -1;
            return 0;
        }
        private static int compareByTerm(EbGuide g1, EbGuide g2)
        {
            if (g1.term > g2.term) return 1;
            if (g1.term < g2.term) return -1;
            return 0;
        }
        private static int compareByLongTerm(EbGuide g1, EbGuide g2)
        {
            // Negating the ascending result sorts the longest term first.
            return -compareByTerm(g1, g2);
        }

        /// <summary>
        /// ガイドリストをソートする
        /// </summary>
        /// <param name="sortKind"></param>
        private void sortGuideList(int sortKind)
        {
            // List.Sort is not stable, so entries with equal keys may come out in any order. A
            // sortKind outside 0 to 3 matches no case and leaves the list as it is.
            switch (sortKind)
            {
                case SORT_BY_ORDER:
                    ebGuideList.Sort(compareByOrder);
                    break;
                case SORT_BY_START_TIME:
                    ebGuideList.Sort(compareByStartTime);
                    break;
                case SORT_BY_LONG_TERM:
                    ebGuideList.Sort(compareByLongTerm);
                    break;
                case SORT_BY_SHORT_TERM:
                    ebGuideList.Sort(compareByTerm);
                    break;
            }
        }

        private const int SORT_BY_ORDER = 0;
        private const int SORT_BY_START_TIME = 1;
        private const int SORT_BY_LONG_TERM = 2;
        private const int SORT_BY_SHORT_TERM = 3;

        /// <summary>
        /// ガイドリストのソートタイプを変更したとき
        /// </summary>
        private void cb_guideSort_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int s = cb_guideSort.SelectedIndex;
            // SelectedIndex is -1 when nothing is selected; the range check skips sorting in that
            // case.
            if (s>=0 && s<sortStr.Length)
            {
                sortGuideList(cb_guideSort.SelectedIndex);
                // Rebuilds the document in the new order, then lets pending dispatcher work run so
                // the new document is in place before the caret is moved to its start and the
                // first entry is highlighted and jumped to.
                updateGuide();

                // doeventを処理する
                DoEvents();

                // カーソル位置の表示を更新する
                TextPointer p = rtb_guide.CaretPosition;

                rtb_guide.CaretPosition = p.DocumentStart;
                updateRtbCursor(p.DocumentStart);
            }
        }

        /// <summary>
        /// mm:ss.mmmをmsに変換
        /// </summary>
        /// <returns></returns>
        private uint getTimeFromStr(string s)
        {
            // Parses text in the getTimeStrMS style back to milliseconds. "1s500ms" matches the
            // first pattern: the digits before the first 's' give 1000, and the rest "500ms" adds
            // 500, for a total of 1500. "1000ms" has no 's' before an "ms", so only the second
            // step runs and gives 1000. Text without "ms" returns 0; uint.Parse accepts
            // surrounding spaces but throws on other text.
            uint timeInMs = 0;
            if (Regex.IsMatch(s, ".*s.*ms")) // s, msあり
            {
                timeInMs += uint.Parse(s.Substring(0, s.IndexOf("s"))) * 1000;
                s = s.Substring(s.IndexOf("s") + 1);
            }
            if (Regex.IsMatch(s, ".*ms"))     // msあり
            {
                timeInMs += uint.Parse(s.Substring(0, s.IndexOf("ms")));
            }

            return timeInMs;
        }

        /// <summary>
        /// ガイドを表示する
        /// </summary>
        private void updateGuide()
        {
            // Rebuilds rtb_guide from scratch with one Run per entry in the list's current order;
            // the line index of each Run is the list index that updateRtbCursor relies on.
            FlowDocument doc = new FlowDocument();
            Paragraph para = new Paragraph();

            for (int i = 0; i < ebGuideList.Count; i++)
            {
                Run run = new Run(ebGuideList[i].ToString());
                para.Inlines.Add(run);
            }
            doc.Blocks.Add(para);
            rtb_guide.Document = doc;
        }

        /// <summary>
        /// ガイド情報(．csv)を読み込む
        /// </summary>
        private void btn_loadCsv_Click(object sender, RoutedEventArgs e)
        {
            var odlg = new System.Windows.Forms.OpenFileDialog();
            odlg.FileName = "";
            odlg.Title = "表示範囲を指示するCSVファイルを読み込みます";
            odlg.Filter = "CSV (*.csv)|*.csv";
            odlg.RestoreDirectory = true;
            odlg.CheckFileExists = true;

            if (odlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                try
                {
                    // The file is read as Shift-JIS text, so comments are decoded from that
                    // encoding.
                    System.IO.StreamReader sr = new System.IO.StreamReader(odlg.FileName, Encoding.GetEncoding("shift_jis"));

                    // The old list is cleared before parsing. If a line throws, the error is shown
                    // and the entries read up to that point stay in the list and are displayed.
                    ebGuideList.Clear();

                    string s;
                    while ((s = sr.ReadLine()) != null)
                    {
                        // Only lines with at least three commas whose first character is a digit
                        // are parsed, so a header row or a blank line is skipped.
                        if (Regex.IsMatch(s, ".*,.*,.*,.*"))
                        {
                            int i=s.IndexOf(",");
                            if (Regex.IsMatch(s, "^[0-9]"))
                            {
                                // Splits off one field at a time. For
                                // "3,[10.20]-[30.40],1s500ms,250ms,walk": n = 3, shortRect parses
                                // the rectangle, start = 1500 ms, term = 250 ms, and the comment
                                // is "walk". Everything after the fourth comma is kept whole, so a
                                // comment may itself contain commas.
                                int n = int.Parse(s.Substring(0, i));
                                s = s.Substring(i + 1, s.Length - i - 1);
                                i = s.IndexOf(",");
                                shortRect rect = new shortRect(s.Substring(0, i));
                                s = s.Substring(i + 1, s.Length - i - 1);
                                i = s.IndexOf(",");
                                uint st = getTimeFromStr(s.Substring(0, i));
                                s = s.Substring(i + 1, s.Length - i - 1);
                                i = s.IndexOf(",");
                                uint t;
                                // With no fourth comma the rest of the line is the term, and the
                                // comment is empty.
                                if (i>0)
                                {
                                    t = getTimeFromStr(s.Substring(0, i));
                                    s = s.Substring(i + 1, s.Length - i - 1);
                                }
                                else
                                {
                                    t = getTimeFromStr(s);
                                    s = "";
                                }

                                ebGuideList.Add(new EbGuide(n, rect, st, t, s));
                            }
                        }
                    }
                    sr.Close();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "CSVファイルを読み込めませんでした");
                }
            }
            else
            {
                return;
            }

            // 表示レイアウトを調整する
            if (ebGuideList.Count > 0 && ebGuideList[0].comment.Length > 0)    // コメントあり
            {
                // When the first entry has a comment, the guide list is widened and the window is
                // enlarged to at least 1120 if it is narrower, leaving room for the comment column
                // that ToString adds.
                rtb_guide.Width = 400;

                if (Window.Width < 1120)
                {
                    Window.Width = 1120;
                }
            }

            // The list is shown in file order; the current sort choice is applied again only when
            // the selection of cb_guideSort changes.
            updateGuide();
        }


        /// <summary>
        /// guideにキー操作
        /// </summary>
        private void rtb_guide_KeyDown(object sender, KeyEventArgs e)
        {
            TextPointer p;

            // Up targets the start of the previous line; on the first line
            // GetLineStartPosition(-1) returns null and nothing changes.
            if (e.Key == Key.Up)
            {
                p = rtb_guide.CaretPosition.GetLineStartPosition(-1);

                if (p != null)
                {
                    updateRtbCursor(p);
                }
            }
            else if (e.Key == Key.Down)
            {
                // Down targets the next line's start unless there is none or it is the document
                // end, which is the empty position after the last entry's '\n'.
                p = rtb_guide.CaretPosition;
                TextPointer p1 = p.GetLineStartPosition(+1);

                if (p1 != null && p1 != p.DocumentEnd) // 次の行があり、EOLでない
                {
                    updateRtbCursor(p1);
                }
            }
            // Every key, not only Up and Down, is marked handled.
            e.Handled = true;
        }

        /// <summary>
        /// rtbカーソル位置を更新する (RTBではカーソル表示が残りに残るので)
        /// </summary>
        /// <param name="caretPos"></param>
        private void updateRtbCursor(TextPointer caretPos)
        {
            // 行のスタート位置を探す
            TextPointer p0 = caretPos.GetLineStartPosition(-50);
            // Only 50 lines on each side of the caret line have their background cleared, which
            // removes the previous highlight when the caret moves by fewer than 50 lines. Near
            // either end the range falls back to the document start or end.
            if (p0 == null)
            {
                p0 = caretPos.DocumentStart;
            }

            TextPointer p1 = caretPos.GetLineStartPosition(0);
            TextPointer p2 = p1.GetLineStartPosition(+1);
            TextPointer p3 = p1.GetLineStartPosition(+50);
            if (p3 == null)
            {
                p3 = caretPos.DocumentEnd;
            }
            // On the last line there is no next line start, so the highlight runs to p3.
            if (p2 == null)
            {
                p2 = p3;
            }

            TextRange tr0 = new TextRange(p0, p1);
            // The caret line gets a LightGray background; applying null to the neighbouring ranges
            // removes their local background so earlier highlights do not stay visible.
            if (tr0 != null) tr0.ApplyPropertyValue(TextElement.BackgroundProperty, null);

            TextRange tr1 = new TextRange(p1, p2);
            tr1.ApplyPropertyValue(TextElement.BackgroundProperty, Brushes.LightGray);

            TextRange tr2 = new TextRange(p2, p3);
            if (tr2 != null) tr2.ApplyPropertyValue(TextElement.BackgroundProperty, null);

            // doeventを処理する
            DoEvents();

            // 行位置を計算する
            int n = 0;
            // Counts how many lines back from the caret still exist. On the third line, offsets 0,
            // -1 and -2 succeed and -3 returns null, so n reaches 3 and the decrement gives index
            // 2.
            while (caretPos.GetLineStartPosition(-n) != null)
            {
                n++;
            }
            n--;

            // The caret can sit on the empty line after the final '\n', whose index equals the
            // entry count; the highlight is still drawn but no entry is looked up.
            if (n >= ebGuideList.Count) return;

            EbGuide g = ebGuideList[n];

            // viewRangeStrを表示範囲の少し大きめの値に設定
            ulong t = 0;
            // Picks the smallest window of at least 1 ms that is strictly longer than the term in
            // microseconds. A 3 ms term is 3000 us: 1000 and 2000 fail and 5000 passes, so index 5
            // ("5ms") is selected. A term of 1000 ms or more matches nothing, leaving the combo
            // box unchanged and t at the 1 s maximum.
            for (int i = 3; i < viewRangeTime.Length; i++)
            {
                t = viewRangeTime[i];
                if (g.term * 1000 < t)
                {
                    cb_viewRange.SelectedIndex = i;
                    break;
                }
            }

            // Viewスライダを設定する
            long newpos = (long)g.startTime * 1000 + (long)g.term * 500 - (long)(t / 2);
            // Centers the entry's span in the window: start 2000 ms, term 3 ms and t = 5000 give
            // 2,000,000 + 1,500 - 2,500 = 1,999,000, so the window 1,999,000 to 2,004,000 us has
            // the span's middle, 2,001,500, at its center. When this changes the value,
            // sl_viewPosition_ValueChanged resets the zoom sliders to the whole window, so the
            // zoom values must be assigned after it.
            sl_viewPosition.Value = newpos;

            // zoomスライダを決定する
            sl_zoomMin.Value = g.startTime * 1000;
            sl_zoomMax.Value = (g.startTime + g.term) * 1000;

            // guideパスを更新する
            RectangleGeometry rg = new RectangleGeometry();
            // Outlines the guide rectangle 4 units outside each edge: [10.20]-[30.40] becomes a
            // rectangle at (6,16) with width and height 28.
            rg.Rect = new System.Windows.Rect(
                g.rect.sx - 4, 
                g.rect.sy - 4, 
                g.rect.ex - g.rect.sx + 8, 
                g.rect.ey - g.rect.sy + 8);
            path_guide.Data = rg;
        }

        /// <summary>
        /// rtb_guideのカーソル位置が変化したとき(pathを更新する)
        /// </summary>
        private void rtb_guide_SelectionChanged(object sender, RoutedEventArgs e)
        {
            updateRtbCursor(rtb_guide.CaretPosition);
        }

        /// <summary>
        /// メインウィンドウが閉じられた
        /// </summary>
        private void MainWindow_Closed(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// バージョンダイアログ
        /// </summary>
        private void menu_about_Click(object sender, RoutedEventArgs e)
        {
            // Shows the about dialog modally, owned by this window, with the same build text that
            // this window shows.
            var dlg = new AboutDialog()
            {
                Owner = GetWindow(this),

            };
            dlg.tb_build.Text = tb_build.Text;
            dlg.ShowDialog();
        }

        /// <summary>
        /// Formats microseconds as seconds, milliseconds and microseconds, padding the lower parts
        /// to three digits once a higher part is present. 1,234,567 gives "1s 234ms 567us";
        /// 5,000,050 gives "5s 050us" because the millisecond part is 0 and skipped; 999 gives
        /// "999us".
        /// </summary>
        string getTimeStr(ulong t)
        {
            string s = "";
            int s_sec = 0;
            int s_ms = 0;
            if (t > 1000 * 1000)
            {
                s_sec = (int)(t / (1000 * 1000));
                s = s_sec.ToString() + "s ";
                t -= (ulong)s_sec * 1000 * 1000;
            }
            // Both tests are strictly greater, so exactly 1000 prints as "1000us" and exactly
            // 1,000,000 as "1000ms 000us".
            if (t > 1000)
            {
                s_ms = (int)(t / 1000);
                if (s_sec > 0)
                {
                    s += string.Format("{0:D3}", s_ms) + "ms ";
                }
                else
                {
                    s += s_ms.ToString() + "ms ";
                }
                t -= (ulong)s_ms * 1000;
            }
            if (s_ms > 0 || s_sec > 0)
            {
                s += string.Format("{0:D3}", t) + "us";
            }
            else
            {
                s += t.ToString() + "us";
            }

            return s;
        }

        /// <summary>
        /// Same millisecond formatting as the private copy in EbGuide: 1500 gives "1s500ms".
        /// </summary>
        string getTimeStrMS(uint t)
        {
            string s = "";
            int s_sec = 0;

            if (t > 1000)
            {
                s_sec = (int)(t / 1000);
                s = s_sec.ToString() + "s";
                t -= (uint)(s_sec * 1000);
            }
            if (s_sec > 0)
            {
                s += string.Format("{0:D3}", t) + "ms";
            }
            else
            {
                s += t.ToString() + "ms";
            }

            return s;
        }

        /// <summary>
        /// RAWファイルを開く
        /// </summary>
        private void menu_open_Click(object sender, RoutedEventArgs e)
        {
            // Lets the user pick a raw file, reads its header and body, rebuilds ev's index and
            // refreshes the labels, sliders, time bars and view. Cancelling, a rejected header or
            // a read error returns before the index is rebuilt.
            var odlg = new System.Windows.Forms.OpenFileDialog();
            odlg.FileName = "";
            odlg.Title = "RAWファイルを指定してください";
            odlg.Filter = "RAW (*.raw)|*.raw";
            odlg.RestoreDirectory = true;
            odlg.CheckFileExists = true;

            if (odlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // マウスカーソルを待ち状態にする
                this.Cursor = System.Windows.Input.Cursors.Wait;
                // The wait cursor is set and pending dispatcher work is run so the cursor change
                // can appear before the blocking read; updateView sets Cursor back to null at its
                // end.
                DoEvents();
                Thread.Sleep(100);

                rawFilename = odlg.FileName;
                tb_fileName.Text = rawFilename.Substring(rawFilename.LastIndexOf("\\") + 1);

                try
                {
                    // ファイルストリームを開く
                    var fs = new System.IO.FileStream(rawFilename, System.IO.FileMode.Open, System.IO.FileAccess.Read);

                    // ヘッダを解析する
                    if (!fsReadHeader(fs))
                    {
                        // This path returns before updateView, which otherwise resets the cursor,
                        // so the stream is closed and the cursor cleared here.
                        fs.Close();
                        this.Cursor = null;
                        return;
                    }

                    // ボディを読み込む
                    System.IO.FileInfo info = new System.IO.FileInfo(rawFilename);
                    // The body is everything after the header: the file length minus the stream
                    // position that fsReadHeader left behind.
                    rawData = new byte[info.Length - fs.Position];
                    // Read may return fewer bytes than requested, so the count it returns, not the
                    // array length, is kept as the body length.
                    rawDataLength = fs.Read(rawData, 0, rawData.Length);
                    tb_fileSize.Text = String.Format("{0:#,0}", rawDataLength);

                    // ファイルストリームを閉じる
                    fs.Close();
                }
                catch (Exception ex)
                {
                    this.Cursor = null;
                    MessageBox.Show(ex.Message, "RAWファイルを読み込めませんでした");
                    return;
                }
            }
            else
            {
                return;
            }

            // イベント情報をクリアする
            ev.clearIndex();

            // インデックスを作成する
            ev.generateIndex(rawData, 0, rawDataLength);
            // beginTime and lastTime are read after generateIndex and formatted as microseconds by
            // getTimeStr.
            tb_beginTime.Text = getTimeStr(ev.beginTime);
            tb_lastTime.Text = getTimeStr(ev.lastTime);
            tb_sliderBeginTime.Text = tb_beginTime.Text;
            tb_sliderLastTime.Text = tb_lastTime.Text;
            tb_numPosEvents.Text = String.Format("{0:#,0}", ev.numPosEvent);
            tb_numNegEvents.Text = String.Format("{0:#,0}", ev.numNegEvent);

            // The position slider's lower bound is the recording start, so slider values are
            // absolute times in microseconds.
            sl_viewPosition.Minimum = ev.beginTime;
            // The position slider is limited so that the window position plus the chosen range
            // stays within the recording. A recording shorter than the range gives a maximum below
            // the minimum, which the slider raises to the minimum.
            sl_viewPosition.Maximum = (double)ev.lastTime - viewRangeTime[cb_viewRange.SelectedIndex];
            updateMainTimeBar();

            updateSubTimeBar();

            // Decodes and paints the current zoom window and restores the normal cursor.
            updateView();
        }

        /// <summary>
        /// Reads one header line byte by byte, turning each byte into the char with the same code,
        /// and returns it without the '\n'; a '\r' before it stays in the string. At end of file it
        /// returns what it has, so an empty string means either an empty line or no more data.
        /// </summary>
        private string fsGetString(System.IO.FileStream fs)
        {
            string s = "";

            int b;
            while ((b = fs.ReadByte()) != -1)
            {
                char c = (char)b;
                if (c == '\n')
                    return s;
                else
                    s = s + c;
            }

            return s;
        }

        /// <summary>
        /// Reads header lines until one contains "end" or "evt 2.0", resetting ev's decoder for
        /// each format line found and picking up the camera name. An empty line or end of file
        /// returns false. A header with no format line leaves the decoder in its previous format,
        /// which is FMT_EVT30 for a fresh window. The stream is left just after the last header
        /// line read, where menu_open_Click starts reading the body.
        /// </summary>
        private bool fsReadHeader(System.IO.FileStream fs)
        {
            bool bLoop = true;
            while (bLoop)
            {
                string s = fsGetString(fs);
                if (s.Length == 0)
                    return false;

                // A line containing "end" ends the loop after this pass, but it still goes through
                // the format and camera-name tests below.
                if (s.Contains("end"))
                    bLoop = false;

                if (s.Contains("evt 3.0"))
                {
                    ev.resetDecoder(EventBase.FMT_EVT30);
                    tb_format.Text = "EVT 3.0";
                }
                else if (s.Contains("evt 2.1"))
                {
                    ev.resetDecoder(EventBase.FMT_EVT21);
                    tb_format.Text = "EVT 2.1";
                }
                else if (s.Contains("evt 2.0"))
                {
                    ev.resetDecoder(EventBase.FMT_EVT20);
                    tb_format.Text = "EVT 2.0";
                    // An "evt 2.0" line ends the header at once, even without an "end" line.
                    bLoop = false;
                }
                else
                {
                    if (s.Contains("camera_integrator_name"))
                    {
                        // Takes the text after the last space; with no space, LastIndexOf gives -1
                        // and the whole line is used.
                        string sName = s.Substring(s.LastIndexOf(" ") + 1);
                        tb_camraName.Text = sName;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Pixel sizes of the time bar bitmaps. Both bars draw a 1-pixel border and map time onto
        /// the 638 pixels inside it.
        /// </summary>
        public const int TIMEBAR_WIDTH = 640;
        public const int TIMEBAR_HEIGHT = 20;
        public const int SUB_TIMEBAR_WIDTH = 640;

        /// <summary>
        /// The bitmaps are reused by every redraw. Bitmap(width, height) uses the 32 bpp ARGB
        /// format, whose bytes in memory are blue, green, red, alpha, matching the Bgra32 format
        /// given to BitmapSource.Create.
        /// </summary>
        System.Drawing.Bitmap bmp_mainTimeBar = new System.Drawing.Bitmap(TIMEBAR_WIDTH, TIMEBAR_HEIGHT);
        System.Drawing.Bitmap bmp_subTimeBar = new System.Drawing.Bitmap(SUB_TIMEBAR_WIDTH, TIMEBAR_HEIGHT);

        /// <summary>
        /// Draws the whole-recording bar: a white fill, a black border, and a dark blue block whose
        /// position and width show the view window's start and length within ev.beginTime to
        /// ev.lastTime.
        /// </summary>
        private void updateMainTimeBar()
        {
            ulong begin_time = ev.beginTime;
            ulong time_length = ev.lastTime - begin_time;

            // 白で塗りつぶす
            System.Drawing.Color sdcColorWhite = System.Drawing.Color.FromArgb(255, 255, 255, 255);
            for (int y = 0; y < TIMEBAR_HEIGHT; y++)
            {
                for (int x = 0; x < TIMEBAR_WIDTH; x++)
                {
                    bmp_mainTimeBar.SetPixel(x, y, sdcColorWhite);
                }
            }

            // 枠線を引く
            System.Drawing.Color sdcColorBlack = System.Drawing.Color.FromArgb(255, 0, 0, 0);
            for (int y = 0; y < TIMEBAR_HEIGHT; y++)
            {
                bmp_mainTimeBar.SetPixel(0, y, sdcColorBlack);
                bmp_mainTimeBar.SetPixel(TIMEBAR_WIDTH - 1, y, sdcColorBlack);
            }
            for (int x = 0; x < TIMEBAR_WIDTH; x++)
            {
                bmp_mainTimeBar.SetPixel(x, 0, sdcColorBlack);
                bmp_mainTimeBar.SetPixel(x, TIMEBAR_HEIGHT - 1, sdcColorBlack);
            }

            // スライダを描く
            if (time_length > 0)
            {
                ulong view_range_time = viewRangeTime[cb_viewRange.SelectedIndex];
                // The width scales the window length into the 638 inner pixels: a 1 s window in a
                // 10 s recording gives 638 * 1,000,000 / 10,000,000 = 63 pixels. Integer division
                // can give 0 for short windows, and that is raised to 1 so the block stays
                // visible.
                int barw = (int)((TIMEBAR_WIDTH - 2) * view_range_time / time_length);
                if (barw == 0) barw = 1;

                // The start is scaled the same way, plus 1 for the border: a window starting
                // halfway through gives 319 + 1 = 320.
                int barx = (int)((TIMEBAR_WIDTH - 2) * (sl_viewPosition.Value - begin_time) / time_length) + 1;

                System.Drawing.Color sdcColorBlue = System.Drawing.Color.FromArgb(255, 0, 0, 128);
                for (int y = 1; y < TIMEBAR_HEIGHT - 1; y++)
                {
                    for (int x = 0; x < barw; x++)
                    {
                        // Columns outside the bitmap are skipped, so a block reaching past the end
                        // is clipped instead of making SetPixel throw.
                        if (barx + x >= 0 && barx + x < TIMEBAR_WIDTH)
                        {
                            bmp_mainTimeBar.SetPixel(barx + x, y, sdcColorBlue);
                        }
                    }
                }
            }

            // 画像を更新する
            System.Drawing.Imaging.BitmapData bitmap_data = bmp_mainTimeBar.LockBits(
                new System.Drawing.Rectangle(0, 0, bmp_mainTimeBar.Width, bmp_mainTimeBar.Height),
                System.Drawing.Imaging.ImageLockMode.ReadOnly,
                bmp_mainTimeBar.PixelFormat);
            try
            {
                // Builds a WPF image from the locked pixel memory; Stride * Height is the total
                // buffer size in bytes.
                var b = BitmapSource.Create(
                    bitmap_data.Width,
                    bitmap_data.Height,
                    bmp_mainTimeBar.HorizontalResolution,
                    bmp_mainTimeBar.VerticalResolution,
                    System.Windows.Media.PixelFormats.Bgra32,
                    null,
                    bitmap_data.Scan0,
                    bitmap_data.Stride * bitmap_data.Height,
                    bitmap_data.Stride);

                img_mainTimeBar.Source = b;
            }
            finally
            {
                // Unlocking in finally keeps the bitmap usable for the next redraw even if Create
                // throws.
                bmp_mainTimeBar.UnlockBits(bitmap_data);
            }
        }


        /// <summary>
        /// メインビュースライダが更新されたとき
        /// </summary>
        private void sl_viewPosition_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            updateMainTimeBar();

            // A new window start resets the sub bar and zoom sliders to the whole window [v, v +
            // range], then redraws the view.
            ulong v = (ulong)(sl_viewPosition.Value);
            ulong range = viewRangeTime[cb_viewRange.SelectedIndex];
            setSubTimeBarRange(v, v + range);
            updateSubTimeBar();
            
            updateView();
        }


        /// <summary>
        /// 表示時間範囲が更新されたとき
        /// </summary>
        private void cb_viewRange_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // v is read before the new Maximum is set; the sub bar and zoom sliders are then reset
            // to [v, v + range] with the new range.
            ulong v = (ulong)(sl_viewPosition.Value);
            ulong range = viewRangeTime[cb_viewRange.SelectedIndex];

            // Keeps the start plus the window length within the recording: with a 1 s window the
            // largest start is lastTime minus 1,000,000 us.
            sl_viewPosition.Maximum = (double)ev.lastTime - range;
            // Paging the slider moves it by exactly one window length.
            sl_viewPosition.LargeChange = range;
            sl_viewPosition.SmallChange = range;

            updateMainTimeBar();

            setSubTimeBarRange(v, v + range);
            updateSubTimeBar();

            updateView();
        }


        private void updateSubTimeBar()
        {
            // The sub bar spans the zoom sliders' bounds, which setSubTimeBarRange sets to the
            // current view window; the blue block marks the zoomed part from sl_zoomMin to
            // sl_zoomMax inside it.
            ulong begin_time = (ulong)sl_zoomMin.Minimum;
            ulong time_length = (ulong)sl_zoomMin.Maximum - begin_time;

            // 白で塗りつぶす
            System.Drawing.Color sdcColorWhite = System.Drawing.Color.FromArgb(255, 255, 255, 255);
            for (int y = 0; y < TIMEBAR_HEIGHT; y++)
            {
                for (int x = 0; x < TIMEBAR_WIDTH; x++)
                {
                    bmp_subTimeBar.SetPixel(x, y, sdcColorWhite);
                }
            }

            // 枠線を引く
            System.Drawing.Color sdcColorBlack = System.Drawing.Color.FromArgb(255, 0, 0, 0);
            for (int y = 0; y < TIMEBAR_HEIGHT; y++)
            {
                bmp_subTimeBar.SetPixel(0, y, sdcColorBlack);
                bmp_subTimeBar.SetPixel(TIMEBAR_WIDTH - 1, y, sdcColorBlack);
            }
            for (int x = 0; x < TIMEBAR_WIDTH; x++)
            {
                bmp_subTimeBar.SetPixel(x, 0, sdcColorBlack);
                bmp_subTimeBar.SetPixel(x, TIMEBAR_HEIGHT - 1, sdcColorBlack);
            }

            // スライダを描く
            if (time_length > 0)
            {
                // The zoom handlers clamp sl_zoomMin to at most sl_zoomMax and the reverse, so
                // this difference is expected to be zero or more before the cast to ulong.
                ulong view_range_time = (ulong)(sl_zoomMax.Value-sl_zoomMin.Value);
                int barw = (int)((TIMEBAR_WIDTH - 2) * view_range_time / time_length);
                if (barw == 0) barw = 1;

                int barx = (int)((TIMEBAR_WIDTH - 2) * (sl_zoomMin.Value - begin_time) / time_length) + 1;

                System.Drawing.Color sdcColorBlue = System.Drawing.Color.FromArgb(255, 0, 0, 128);
                for (int y = 1; y < TIMEBAR_HEIGHT - 1; y++)
                {
                    for (int x = 0; x < barw; x++)
                    {
                        if (barx + x < TIMEBAR_WIDTH)
                        {
                            bmp_subTimeBar.SetPixel(barx + x, y, sdcColorBlue);
                        }
                    }
                }
            }

            // 画像を更新する
            System.Drawing.Imaging.BitmapData bitmap_data = bmp_subTimeBar.LockBits(
                new System.Drawing.Rectangle(0, 0, bmp_subTimeBar.Width, bmp_subTimeBar.Height),
                System.Drawing.Imaging.ImageLockMode.ReadOnly,
                bmp_subTimeBar.PixelFormat);
            try
            {
                var b = BitmapSource.Create(
                    bitmap_data.Width,
                    bitmap_data.Height,
                    bmp_subTimeBar.HorizontalResolution,
                    bmp_subTimeBar.VerticalResolution,
                    System.Windows.Media.PixelFormats.Bgra32,
                    null,
                    bitmap_data.Scan0,
                    bitmap_data.Stride * bitmap_data.Height,
                    bitmap_data.Stride);

                img_subTimeBar.Source = b;
            }
            finally
            {
                bmp_subTimeBar.UnlockBits(bitmap_data);
            }
        }

        /// <summary>
        /// Makes [from, to] the range of both zoom sliders and moves them to its ends, so the whole
        /// window is shown; the labels show the window's bounds and length.
        /// </summary>
        private void setSubTimeBarRange(ulong from, ulong to)
        {
            tb_zoomBeginTime.Text = getTimeStr(from);
            tb_zoomLastTime.Text = getTimeStr(to);

            sl_zoomMin.Minimum = from;
            sl_zoomMax.Minimum = from;
            sl_zoomMin.Maximum = to;
            sl_zoomMax.Maximum = to;
            // When these values change, the zoom ValueChanged handlers run, and each of them
            // redraws the sub bar and the view.
            sl_zoomMin.Value = from;
            sl_zoomMax.Value = to;

            ulong x = to - from;
            // Paging moves a zoom slider by a twentieth of the window: 50 us for a 1 ms window.
            sl_zoomMax.LargeChange = x / 20;
            sl_zoomMin.LargeChange = x / 20;

            ulong vs = (ulong)(sl_zoomMin.Value);
            ulong ve = (ulong)(sl_zoomMax.Value);
            if (tb_viewBeginTime != null) tb_viewBeginTime.Text = getTimeStr(vs);
            if (tb_viewLastTime != null) tb_viewLastTime.Text = getTimeStr(ve);
            if (tb_viewDistanceTime != null) tb_viewDistanceTime.Text = getTimeStr(ve - vs);
        }


        /// <summary>
        /// サブビューMinスライダが更新されたとき
        /// </summary>
        private void sl_zoomMin_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Pushes the minimum back to the maximum when it is dragged past it; that assignment
            // raises this handler again, so the nested call and this one both redraw.
            if (sl_zoomMin.Value > sl_zoomMax.Value)
                sl_zoomMin.Value = sl_zoomMax.Value;

            ulong vs = (ulong)(sl_zoomMin.Value);
            ulong ve = (ulong)(sl_zoomMax.Value);
            if (tb_viewBeginTime != null) tb_viewBeginTime.Text = getTimeStr(vs);
            if (tb_viewDistanceTime != null) tb_viewDistanceTime.Text = getTimeStr(ve - vs);

            updateSubTimeBar();
            updateView();
        }

        /// <summary>
        /// サブビューMaxスライダが更新されたとき
        /// </summary>
        private void sl_zoomMax_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Mirror rule: the maximum cannot go below the minimum.
            if (sl_zoomMax.Value < sl_zoomMin.Value)
                sl_zoomMax.Value = sl_zoomMin.Value;

            ulong vs = (ulong)(sl_zoomMin.Value);
            ulong ve = (ulong)(sl_zoomMax.Value);
            if (tb_viewLastTime != null) tb_viewLastTime.Text = getTimeStr(ve);
            if (tb_viewDistanceTime != null) tb_viewDistanceTime.Text = getTimeStr(ve - vs);

            updateSubTimeBar();
            updateView();
        }


        /// <summary>
        /// Reused canvas for the decoded image, sized to EventBase's image dimensions; updateView
        /// repaints it and hands it to img_view.
        /// </summary>
        System.Drawing.Bitmap bmp_view = new System.Drawing.Bitmap(EventBase.IMG_WIDTH, EventBase.IMG_HEIGHT);
        /// <summary>
        /// Drag state: downPos is the anchor where the left button went down, minPos and maxPos are
        /// the normalized corners of the current rectangle, and bMouseDown marks a drag in
        /// progress.
        /// </summary>
        private Point downPos;
        private Point minPos;
        private Point maxPos;
        private bool bMouseDown = false;

        /// <summary>
        /// マウスダウン時
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void img_view_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A left press starts a drag with a zero-size rectangle at the press point.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                downPos = e.GetPosition(img_view);

                minPos = downPos;
                maxPos = downPos;
                bMouseDown = true;
                tb_selectAreaMin.Text = String.Format("{0},{1}", minPos.X, minPos.Y);
                tb_selectAreaMax.Text = String.Format("{0},{1}", maxPos.X, maxPos.Y);
            }
            // A right press clears the selection in ev, the rectangle and the labels, then redraws
            // the view.
            if (e.RightButton == MouseButtonState.Pressed)
            {
                // 選択範囲を解除する
                tb_selectAreaMin.Text = "";
                tb_selectAreaMax.Text = "";
                tb_selectPosEvents.Text = "";
                tb_selectNegEvents.Text = "";

                path_select.Data = null;
                ev.clearSelectedArea();
                updateView();
            }
        }

        /// <summary>
        /// マウスムーブ時
        /// </summary>
        private void img_view_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (bMouseDown)
            {
                Point p = e.GetPosition(img_view);

                // Taking the min and max against the anchor lets the drag go in any direction
                // while the rectangle keeps a non-negative width and height.
                minPos.X = Math.Min(p.X, downPos.X);
                minPos.Y = Math.Min(p.Y, downPos.Y);

                maxPos.X = Math.Max(p.X, downPos.X);
                maxPos.Y = Math.Max(p.Y, downPos.Y);

                tb_selectAreaMin.Text = String.Format("{0},{1}", minPos.X, minPos.Y);
                tb_selectAreaMax.Text = String.Format("{0},{1}", maxPos.X, maxPos.Y);

                // 矩形を表示する
                RectangleGeometry rg = new RectangleGeometry();
                rg.Rect = new System.Windows.Rect(minPos.X, minPos.Y, maxPos.X - minPos.X, maxPos.Y - minPos.Y);
                path_select.Data = rg;
            }
        }

        /// <summary>
        /// マウスアップ時
        /// </summary>
        private void img_view_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Only the end of a left-button drag sets the selection, so a right click that
            // cleared it does not bring it back.
            if (!bMouseDown) return;
            bMouseDown = false;

            // The ushort casts truncate the corners to whole coordinates, which are used as image
            // pixel positions without scaling; the counts shown below are read from ev after the
            // redraw.
            ev.setSelectedArea((ushort)minPos.X, (ushort)minPos.Y, (ushort)maxPos.X, (ushort)maxPos.Y);
            updateView();

            // 選択範囲内のイベント数を表示する
            tb_selectPosEvents.Text = string.Format("{0:#,0}", ev.numSelectedPosEvent);
            tb_selectNegEvents.Text = string.Format("{0:#,0}", ev.numSelectedNegEvent);
        }

        private void path_select_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Releasing over the selection rectangle ends the drag the same way as releasing over
            // the image.
            img_view_MouseUp(sender, e);
        }

        /// <summary>
        /// Renders the zoom window from sl_zoomMin to sl_zoomMax: ev's image is cleared,
        /// ev.decodeUntilTime fills it from rawData with the polarity choice (an index into
        /// polarityStr), and each pixel code is then painted into bmp_view. Every redraw ends by
        /// clearing the window cursor, which is how the wait cursor from menu_open_Click is
        /// removed.
        /// </summary>
        private void updateView()
        {
            ulong begin_time = (ulong)(sl_zoomMin.Value);
            ulong end_time = (ulong)(sl_zoomMax.Value);

            // ポジネガの処理
            int polarity_setting = cb_polarity.SelectedIndex;

            // イベント情報をクリアする
            ev.clearImage();

            // bin[]を描画する
            ev.decodeUntilTime(rawData, begin_time, end_time, polarity_setting);

            // These labels show ev's counters as they stand after this decode.
            if (tb_viewPosEvents != null) tb_viewPosEvents.Text = String.Format("{0:#,0}", ev.numPosEvent);
            if (tb_viewNegEvents != null) tb_viewNegEvents.Text = String.Format("{0:#,0}", ev.numNegEvent);


            // viewを更新する
            System.Drawing.Color sdcColorWhite = System.Drawing.Color.FromArgb(255, 255, 255, 255);     // has_event==255
            System.Drawing.Color sdcColorRed = System.Drawing.Color.FromArgb(255, 255, 0, 0);           // has_selected_event_pos
            System.Drawing.Color sdcColorPos = System.Drawing.Color.FromArgb(255, 30, 37, 52);          // has_event=1
            System.Drawing.Color sdcColorNeg = System.Drawing.Color.FromArgb(255, 64, 126, 200);            // has_event=0
            for (int y = 0; y < EventBase.IMG_HEIGHT; y++)
            {
                for (int x = 0; x < EventBase.IMG_WIDTH; x++)
                {
                    // ev.image is indexed row first, as [y, x].
                    byte data = ev.image[y,x];

                    // Pixel codes: ATTR_NONE is drawn white, any value with the ATTR_SELECTED bit
                    // set red, ATTR_POSITIVE dark and ATTR_NEGATIVE blue. Any other value leaves the
                    // pixel from the previous frame.
                    if (data == EventBase.ATTR_NONE)
                    {
                        bmp_view.SetPixel(x, y, sdcColorWhite);
                    }
                    else if ((data & EventBase.ATTR_SELECTED) != 0)
                    {
                        bmp_view.SetPixel(x, y, sdcColorRed);
                    }
                    else if (data == EventBase.ATTR_POSITIVE)
                    {
                        bmp_view.SetPixel(x, y, sdcColorPos);
                    }
                    else if (data == EventBase.ATTR_NEGATIVE)
                    {
                        bmp_view.SetPixel(x, y, sdcColorNeg);
                    }
                }
            }

            // 画像を更新する
            System.Drawing.Imaging.BitmapData bitmap_data = bmp_view.LockBits(
                new System.Drawing.Rectangle(0, 0, bmp_view.Width, bmp_view.Height),
                System.Drawing.Imaging.ImageLockMode.ReadOnly,
                bmp_view.PixelFormat);
            try
            {
                var b = BitmapSource.Create(
                    bitmap_data.Width,
                    bitmap_data.Height,
                    bmp_view.HorizontalResolution,
                    bmp_view.VerticalResolution,
                    System.Windows.Media.PixelFormats.Bgra32,
                    null,
                    bitmap_data.Scan0,
                    bitmap_data.Stride * bitmap_data.Height,
                    bitmap_data.Stride);

                img_view.Source = b;
            }
            finally
            {
                bmp_view.UnlockBits(bitmap_data);
            }

            // マウスカーソルを戻す
            Cursor = null;
        }

        // doeventを有効にするメソッド
        public void DoEvents()
        {
            // Runs a nested dispatcher frame that ends when a Background-priority callback clears
            // its Continue flag, so pending dispatcher work of higher priority, such as layout and
            // rendering, is processed before this returns. Callers use it to let the UI update in
            // the middle of a long handler.
            DispatcherFrame frame = new DispatcherFrame();

            DispatcherOperationCallback exitFrameCallback = delegate (Object obj)
            {
                ((DispatcherFrame)obj).Continue = false;
                return null;
            };

            Dispatcher.CurrentDispatcher.Invoke(DispatcherPriority.Background,
                exitFrameCallback, frame);

            Dispatcher.PushFrame(frame);
        }
    }
}
