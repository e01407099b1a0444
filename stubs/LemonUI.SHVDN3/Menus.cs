// Stand-in for LemonUI's menus with only the members that PedSelector calls. Nothing is drawn:
// Process steers the visible menu by the frame's key presses and prints it as text whenever what
// it shows changes.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using GTA;
using LemonUI.Menus;

namespace LemonUI
{
    public class ObjectPool
    {
        private readonly List<NativeMenu> _menus = new List<NativeMenu>();
        private string _shown = "";

        public void Add(NativeMenu menu) => _menus.Add(menu);

        public void Process()
        {
            _menus.FirstOrDefault(m => m.Visible)?.Steer();
            string text = _menus.FirstOrDefault(m => m.Visible)?.Text() ?? "";
            if (text != _shown) Console.Write(text);
            _shown = text;
        }
    }
}

namespace LemonUI.Menus
{
    public class NativeItem
    {
        public NativeItem(string title) { Title = title; }

        public string Title { get; set; }

        public event EventHandler Activated;

        internal virtual string Value => "";

        internal virtual void Activate(NativeMenu menu) => Activated?.Invoke(this, EventArgs.Empty);

        internal virtual void Shift(int step) { }
    }

    public class NativeCheckboxItem : NativeItem
    {
        public NativeCheckboxItem(string title, bool check) : base(title) { Checked = check; }

        public bool Checked { get; set; }

        public event EventHandler CheckboxChanged;

        internal override string Value => Checked ? "[x]" : "[ ]";

        internal override void Activate(NativeMenu menu)
        {
            Checked = !Checked;
            CheckboxChanged?.Invoke(this, EventArgs.Empty);
            base.Activate(menu);
        }
    }

    public class NativeListItem<T> : NativeItem
    {
        private readonly T[] _items;
        private int _index;

        public NativeListItem(string title, params T[] items) : base(title) { _items = items; }

        public T SelectedItem
        {
            get => _items.Length > 0 ? _items[_index] : default(T);
            // A value that is not in the list is ignored here and the selection stays; LemonUI
            // throws InvalidOperationException instead.
            set { int index = Array.IndexOf(_items, value); if (index >= 0) _index = index; }
        }

        public event EventHandler ItemChanged;

        internal override string Value => "< " + SelectedItem + " >";

        internal override void Shift(int step)
        {
            if (_items.Length == 0) return;
            _index = (_index + step + _items.Length) % _items.Length;
            ItemChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public class NativeSubmenuItem : NativeItem
    {
        private readonly NativeMenu _menu;

        internal NativeSubmenuItem(NativeMenu menu) : base(menu.Title) { _menu = menu; }

        internal override string Value => ">>";

        internal override void Activate(NativeMenu menu)
        {
            _menu.Parent = menu;
            menu.Visible = false;
            _menu.Visible = true;
            base.Activate(menu);
        }
    }

    public class NativeMenu
    {
        private readonly List<NativeItem> _items = new List<NativeItem>();
        private int _selected;

        public NativeMenu(string title, string subtitle) { Title = title; Subtitle = subtitle; }

        public string Title { get; set; }
        public string Subtitle { get; set; }
        public bool Visible { get; set; }
        public int MaxItems { get; set; } = 10;
        public PointF Offset { get; set; }
        internal NativeMenu Parent { get; set; }

        public void Add(NativeItem item) => _items.Add(item);

        public NativeSubmenuItem AddSubMenu(NativeMenu menu)
        {
            var item = new NativeSubmenuItem(menu);
            Add(item);
            return item;
        }

        // Up and Down move, Left and Right change a list item, Return activates, Back goes back.
        internal void Steer()
        {
            int count = _items.Count;
            if (count > 0 && Game.IsKeyPressed(Keys.Up)) _selected = (_selected + count - 1) % count;
            if (count > 0 && Game.IsKeyPressed(Keys.Down)) _selected = (_selected + 1) % count;
            if (count > 0 && Game.IsKeyPressed(Keys.Left)) _items[_selected].Shift(-1);
            if (count > 0 && Game.IsKeyPressed(Keys.Right)) _items[_selected].Shift(1);
            if (count > 0 && Game.IsKeyPressed(Keys.Return)) _items[_selected].Activate(this);
            else if (Game.IsKeyPressed(Keys.Back))
            {
                Visible = false;
                if (Parent != null) Parent.Visible = true;
            }
        }

        // Only MaxItems items are shown, scrolled so that the selected one is among them.
        internal string Text()
        {
            var text = new StringBuilder("== " + Title + " ==" + Environment.NewLine + Subtitle + Environment.NewLine);
            int first = Math.Max(0, _selected - Math.Max(1, MaxItems) + 1);
            for (int i = first; i < _items.Count && i < first + Math.Max(1, MaxItems); i++)
                text.AppendLine((i == _selected ? " > " : "   ") + (_items[i].Title + " " + _items[i].Value).TrimEnd());
            return text.ToString();
        }
    }
}
