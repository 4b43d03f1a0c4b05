/*
 * Defines seven named outcomes, each with an explicit integer value from 0 to 6.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using PelbeTor.Core;
using PelbeTor.DesktopUi;

namespace PelbeTor.Prime.App;

internal enum PrimeReferencePreflightAction
{
    /// <summary>
    /// Because Cancel is zero, any default or unassigned value of this enum reads as Cancel.
    /// </summary>
    Cancel = 0,
    Continue = 1,
    ReviewPoints = 2,
    TransferSuggested = 3,
    TransferArchive = 4,
    WithoutReference = 5,
    ChangeTransferSource = 6
}
