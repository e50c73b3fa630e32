using System.Windows.Controls;

namespace WPFTools.Controls
{
    /// <summary>The text box the tools' windows use.</summary>
    public class VTextBox : TextBox
    {
    }
}
