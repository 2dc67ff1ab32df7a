/*
 * Shows the modal write-value dialog for a request and returns the values the user confirmed, or
 * null when the dialog is not accepted.
 */
using Renvatec.Application;
using Renvatec.Protocol;

namespace Renvatec.Presentation.Wpf;

public sealed record WriteValueDialogRequest(
    string DeviceName,
    string WindowName,
    byte UnitId,
    ushort Address,
    string CurrentValue,
    bool IsCoil,
    DisplayDataType DataType,
    ByteOrder ByteOrder,
    double Scale,
    double Offset,
    decimal? ExactScale = null,
    decimal? ExactOffset = null,
    Func<ushort, int, string>? ValidateRange = null);

public sealed record WriteValueDialogResult(
    ushort Address,
    bool IsContinuous,
    IReadOnlyList<bool> CoilValues,
    IReadOnlyList<ushort> RegisterValues,
    string Preview);

public sealed class WpfConfirmationService : IConfirmationService
{
	public WriteValueDialogResult? PromptWriteValue(WriteValueDialogRequest request)
	{
		var dialog = new WriteValueDialog(request);
		// An owner is set only when a visible main window exists; otherwise the dialog opens
		// without one.
		if (System.Windows.Application.Current?.MainWindow is { IsVisible: true } parent)
			dialog.Owner = parent;
		// ShowDialog returns a nullable bool, so only true yields the result, and false or null
		// both give null.
		return dialog.ShowDialog() == true ? dialog.Result : null;
	}
}
