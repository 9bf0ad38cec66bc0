using System.Windows.Forms;

namespace EnterpriseDT.Net.ObroVo.Forms
{
    /// <summary>
    /// The diagnostics window; the main window only declares a field of it.
    /// </summary>
    public class DiagnosticsForm : Form
    {
    }
}
