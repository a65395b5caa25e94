using System.Windows.Forms;

namespace lanvoBex
{
    /// <summary>
    /// The quick dialog that Form1 keeps docked beside its left edge (m_dlgQuick): hidden with the
    /// quick button, moved with the main window and disposed with it.
    /// </summary>
    public class QuickDlg : Form
    {
    }
}
