/*
 * A form whose Sizable switch picks a resizable border or a fixed dialog border; any other border
 * style reads as false.
 */
using System.Windows.Forms;

namespace OCL_UI
{
    public class OdlForm : Form
    {
        public bool Sizable
        {
            get => FormBorderStyle == FormBorderStyle.Sizable;
            set => FormBorderStyle = value ? FormBorderStyle.Sizable : FormBorderStyle.FixedDialog;
        }
    }
}
