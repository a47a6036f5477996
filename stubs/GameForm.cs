// Stand-in for the game itself, which is not part of this source: a plain window with the
// game's title, opened by --play so that the launcher's JUGAR has something to start.
using System.Drawing;
using System.Windows.Forms;

namespace MinibotsDesktop
{
    internal sealed class GameForm : Form
    {
        public GameForm()
        {
            Text = "Minibots Arena";
            ClientSize = new Size(760, 520);
        }
    }
}
