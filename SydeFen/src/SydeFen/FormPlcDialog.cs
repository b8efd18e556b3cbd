/*
 * Hosts the Melsec driver control in a docked panel, exposes both, and keeps the latest
 * constructed dialog in a static Current until that dialog is disposed.
 */
using System.Windows.Forms;
using PlcDeviceUserControl;

namespace SydeFen
{
    public partial class FormPlcDialog : Form
    {
        internal static FormPlcDialog Current { get; private set; }

        public FormPlcDialog()
        {
            InitializeComponent();

            try { Current = this; } catch { }
            // The reference check stops disposal of an older dialog from clearing a newer one's
            // Current.
            try { this.Disposed += (s, e) => { try { if (ReferenceEquals(Current, this)) Current = null; } catch { } }; } catch { }
        }

        public Panel PlcHostPanel => panelPlcHost;

        public MelsecDriverUC PlcDriverControl => melsecDriverUC1;
    }
}
