using System.Windows.Forms;

namespace TorveFen.Vision
{
    /// <summary>
    /// VISION — photo alignment through the reference puck that SHEPHERD installs. Not built
    /// yet: the rail shows it as a SOON item and nothing opens it. Declared so MainForm's
    /// window field has its type.
    /// </summary>
    public sealed class VisionForm : Form
    {
    }
}
