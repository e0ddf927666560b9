using System.Windows.Forms;

namespace DalvoniaListViewLib
{
    // The restore browser's list: a ListView with check boxes whose items know their server path.
    public class MyListView : ListView
    {
    }

    public class MyListViewItem : ListViewItem
    {
        public bool IsSpecial;
        public bool IsFolder;
        public string ItemPath = string.Empty;

        public MyListViewItem(string text) : base(text)
        {
        }

        public CheckState CheckState
        {
            get { return Checked ? CheckState.Checked : CheckState.Unchecked; }
            set { Checked = value == CheckState.Checked; }
        }
    }
}
