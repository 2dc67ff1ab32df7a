/*
 * Asks for a new station's slave ID. The box is prefilled with the lowest ID in 1–247 that isn't
 * already taken. The ID is accepted only if it is in range and unused, and then the dialog closes
 * with a true result. Callers should read SlaveId only after that true result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Renvatec.Presentation.Wpf.Localization;

namespace Renvatec.Presentation.Wpf;

public partial class AddStationDialog : Window
{
    private readonly HashSet<byte> _existingIds;

    public AddStationDialog(IEnumerable<byte> existingIds)
    {
        InitializeComponent();
        AppLanguageManager.Localize(this);
        _existingIds = existingIds.ToHashSet();
        var candidate = Enumerable.Range(1, 247).Select(id => (byte)id).FirstOrDefault(id => !_existingIds.Contains(id));
        // If all 247 IDs are taken, FirstOrDefault yields 0, so the box falls back to 1, which
        // Create_Click then reports as a duplicate.
        SlaveIdBox.Text = (candidate == 0 ? 1 : candidate).ToString();
        Loaded += (_, _) =>
        {
            SlaveIdBox.Focus();
            SlaveIdBox.SelectAll();
        };
    }

    public byte SlaveId { get; private set; }

    private void Create_Click(object sender, RoutedEventArgs e)
    {
        // byte.TryParse already fails above 255, and the pattern check rejects 0 and 248–255.
        if (!byte.TryParse(SlaveIdBox.Text.Trim(), out var slaveId) || slaveId is < 1 or > 247)
        {
            ErrorText.Text = AppLanguageManager.T("Slave ID 必须是 1–247。");
            return;
        }

        if (_existingIds.Contains(slaveId))
        {
            ErrorText.Text = AppLanguageManager.T($"从站 {slaveId} 已存在，请输入其他 Slave ID。");
            return;
        }

        SlaveId = slaveId;
        DialogResult = true;
    }

    /// <summary>
    /// Rejects any typed text that isn't all digits; Create_Click still parses and range-checks the
    /// whole box text.
    /// </summary>
    private void SlaveIdBox_PreviewTextInput(object sender, TextCompositionEventArgs e) =>
        e.Handled = !Regex.IsMatch(e.Text, "^[0-9]+$");
}
