using System;
using System.Drawing;

namespace L2Update {
    // One fully-styled button.
    internal sealed class Btn {
        public RectangleF R;
        public BtnKind Kind;
        public Func<string> Label;
        public Action Click;
        public Func<bool> Enabled;   // null = always on
        public Func<bool> Checked;   // segmented / pill active state
        public string Icon;          // small glyph
        public object Tag;

        /// <summary>
        /// A null Enabled counts as enabled, while a null Checked counts as unchecked; both
        /// delegates run on every read.
        /// </summary>
        public bool IsEnabled { get { return Enabled == null || Enabled(); } }
        public bool IsChecked { get { return Checked != null && Checked(); } }
        public bool Visible = true;
    }
}
