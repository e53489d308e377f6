using System;
using System.Drawing;
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
    /// <summary>
    /// Base form of the main window and of the program's dialogs: DPI scaling, the program's
    /// font and double-buffered painting.
    /// </summary>
    public class StationForm : Form
    {
        public StationForm()
        {
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Microsoft YaHei UI", 10.5f);
            DoubleBuffered = true;
            ShowIcon = false;
        }
    }
}
