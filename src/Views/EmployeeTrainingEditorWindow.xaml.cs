/*
 * A dialog that edits or creates one training or credential record and returns it through Result
 * when Save succeeds. The caller passes an existing row to edit it, or passes nothing to create a
 * new one.
 */
using System.Windows;
using IxvoLor.App.Models;

namespace IxvoLor.App.Views;

public partial class EmployeeTrainingEditorWindow : Window
{
    private readonly string _id;
    /// <summary>
    /// Holds an empty record until Save succeeds. After Cancel it keeps that empty value, so
    /// callers should check the dialog result.
    /// </summary>
    public EmployeeTrainingRow Result { get; private set; } = new();
    public EmployeeTrainingEditorWindow(EmployeeTrainingRow? row = null)
    {
        InitializeComponent();
        // A new record gets an empty Id; an edited record keeps its original Id in Result.
        _id = row?.Id ?? "";
        foreach (var t in new[] { "Training", "Certification", "License", "Permit", "Card", "Other" }) TypeBox.Items.Add(t);
        foreach (var s in new[] { "Current", "Pending", "Expired", "Not Required" }) StatusBox.Items.Add(s);
        // Defaults for a new record; an existing row overrides them below.
        TypeBox.SelectedItem = "Training"; StatusBox.SelectedItem = "Current";
        if (row != null)
        {
            TypeBox.SelectedItem = row.RecordType; StatusBox.SelectedItem = row.Status;
            NameBox.Text = row.Name; ReferenceBox.Text = row.ReferenceNo; NotesBox.Text = row.Notes;
            IssuedBox.SelectedDate = Parse(row.IssuedDate); ExpiresBox.SelectedDate = Parse(row.ExpiresDate);
        }
    }
    /// <summary>
    /// Returns only the date part, or null for empty or unparseable text, which leaves the picker
    /// blank.
    /// </summary>
    private static DateTime? Parse(string s) => DateTime.TryParse(s, out var d) ? d.Date : null;
    /// <summary>
    /// Writes dates as yyyy-MM-dd, or an empty string when no date is picked.
    /// </summary>
    private static string D(System.Windows.Controls.DatePicker p) => p.SelectedDate?.ToString("yyyy-MM-dd") ?? "";
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(NameBox.Text)) { MessageBox.Show("Training / credential name is required.", "Training & Credentials"); return; }
        Result = new EmployeeTrainingRow
        {
            Id = _id, RecordType = TypeBox.SelectedItem?.ToString() ?? "Training", Name = NameBox.Text.Trim(),
            ReferenceNo = ReferenceBox.Text.Trim(), IssuedDate = D(IssuedBox), ExpiresDate = D(ExpiresBox),
            Status = StatusBox.SelectedItem?.ToString() ?? "Current", Notes = NotesBox.Text
        };
        // Setting DialogResult closes the dialog and makes ShowDialog return true.
        DialogResult = true;
    }
    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
