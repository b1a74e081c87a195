/*
 * Declares the drawing and editing tools a user can pick, as one enumeration.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace Capturaya {
enum Tool { Pencil, Line, Arrow, Rectangle, Ellipse, Marker, Text, Pixelate }
}
