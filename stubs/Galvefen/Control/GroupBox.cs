// Stand-in for the maker's Galvefen library: a framed title; Windows Forms draws the frame and title.
namespace Galvefen.Control {
    public class GroupBox : System.Windows.Forms.GroupBox {
    }
}
