using System.Drawing.Drawing2D;
using Lordalin.Services;

namespace Lordalin;

// Pin entry used both for first-time PIN creation and for everyday
// unlock. The mode tells the dialog what it's being asked to do.
internal enum PinDialogMode
{
    /// <summary>
    /// Create asks twice so a mistyped new PIN is caught before it is saved.
    /// </summary>
    Create,    // Enter PIN + Confirm
    Verify,    // Single PIN field
    /// <summary>
    /// TotpOnly takes a six-digit code instead of a PIN.
    /// </summary>
    TotpOnly,  // Six-digit code
}
