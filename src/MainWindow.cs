/*
 * Runs a Windows Forms window that copies game data from an old game folder into a new one. Two
 * DropArea controls raise SelectionChanged, and Changed then asks Migration.ValidatePair whether
 * the pair is usable before it enables the transfer button. A click first refuses to start while a
 * Java process with a Minecraft window title is running. It then hands both paths to a
 * BackgroundWorker, which calls Migration.Transfer and relays its messages to the status label.
 * Finished restores the controls and reports the counts and backup folders. The busy flag spans
 * that run and blocks closing the form.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace ObdaZo {
  public sealed class MainWindow : Form {
    private readonly DropArea oldArea;
    private readonly DropArea newArea;
    private readonly Button transfer;
    private readonly Label status;
    private readonly ProgressBar progress;
    /// <summary>
    /// WorkerReportsProgress must be true, or the ReportProgress call inside DoWork throws
    /// InvalidOperationException.
    /// </summary>
    private readonly BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = true };
    /// <summary>
    /// Set in RunTransfer and cleared in Finished; the FormClosing handler cancels closing while it
    /// is true.
    /// </summary>
    private bool busy;

    public MainWindow() {
      Text = "melvavik-world · Перенос карты, рецептов и скинов";
      ClientSize = new Size(860, 580);
      MinimumSize = new Size(800, 610);
      StartPosition = FormStartPosition.CenterScreen;
      BackColor = Color.FromArgb(243, 246, 251);
      Font = new Font("Segoe UI", 10F);
      AutoScaleMode = AutoScaleMode.Dpi;

      // Six rows: title, hint, the two drop areas, which take all remaining height, the note, the
      // button and the status line.
      var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(28), ColumnCount = 1, RowCount = 6 };
      layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
      layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
      layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
      layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
      layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
      layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));

      layout.Controls.Add(new Label {
        Text = "Перенос карты, рецептов и скинов", Font = new Font("Segoe UI", 21F, FontStyle.Bold), Dock = DockStyle.Fill
      }, 0, 0);
      layout.Controls.Add(new Label {
        Text = "Перетащите две папки. Перед переносом закройте Minecraft.", Dock = DockStyle.Fill, ForeColor = Color.FromArgb(85, 99, 120)
      }, 0, 1);

      var pair = new TableLayoutPanel {
        Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new Padding(0)
      };
      pair.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
      pair.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
      oldArea = new DropArea("Перенесите старую\nпапку с игрой", "Карта, закладки JEI и скины будут взяты отсюда") {
        Dock = DockStyle.Fill, Margin = new Padding(0, 0, 10, 0)
      };
      newArea = new DropArea("Перенесите новую\nпапку с игрой", "Карта, закладки JEI и скины будут перенесены сюда") {
        Dock = DockStyle.Fill, Margin = new Padding(10, 0, 0, 0)
      };
      pair.Controls.Add(oldArea, 0, 0); pair.Controls.Add(newArea, 1, 0);
      layout.Controls.Add(pair, 0, 2);

      layout.Controls.Add(new Label {
        Text = "Достижения сервера сохраняются на сервере при том же нике. Пересоздание мира сбрасывает прогресс.", Dock = DockStyle.Fill,
        Font = new Font("Segoe UI", 9F), ForeColor = Color.FromArgb(85, 99, 120), Padding = new Padding(0, 12, 0, 0)
      }, 0, 3);

      transfer = new Button {
        Text = "Перенести данные", Dock = DockStyle.Fill, Enabled = false, FlatStyle = FlatStyle.Flat,
        BackColor = Color.FromArgb(37, 99, 235), ForeColor = Color.White, Font = new Font("Segoe UI", 13F, FontStyle.Bold),
        Margin = new Padding(0, 4, 0, 4), Cursor = Cursors.Hand
      };
      transfer.FlatAppearance.BorderSize = 0;
      layout.Controls.Add(transfer, 0, 4);
      // The EnabledChanged handler is attached later, so the disabled grey for the initial state
      // has to be set here by hand.
      transfer.BackColor = Color.FromArgb(218, 225, 236);

      Panel statusPanel = new Panel { Dock = DockStyle.Fill };
      status = new Label { Text = "Выберите старую и новую папки с игрой.", Dock = DockStyle.Fill, AutoEllipsis = true,
        Padding = new Padding(0, 9, 0, 0), ForeColor = Color.FromArgb(85, 99, 120) };
      progress = new ProgressBar { Dock = DockStyle.Bottom, Height = 5, Style = ProgressBarStyle.Marquee, Visible = false };
      statusPanel.Controls.Add(status); statusPanel.Controls.Add(progress);
      layout.Controls.Add(statusPanel, 0, 5);
      Controls.Add(layout);

      oldArea.SelectionChanged += Changed;
      newArea.SelectionChanged += Changed;
      transfer.Click += RunTransfer;
      // Blue when the button is enabled and grey when disabled.
      transfer.EnabledChanged += (_, __) => transfer.BackColor = transfer.Enabled
        ? Color.FromArgb(37, 99, 235) : Color.FromArgb(218, 225, 236);
      // Runs on a pool thread. The argument is the array built in RunTransfer, with the old path
      // at index 0 and the new path at index 1. Messages go through ReportProgress so the label is
      // updated on the UI thread, and the percentage is unused. An exception from Transfer arrives
      // in Finished as e.Error.
      worker.DoWork += (_, e) => {
        var paths = (string[])e.Argument;
        e.Result = Migration.Transfer(paths[0], paths[1], message => worker.ReportProgress(0, message));
      };
      worker.ProgressChanged += (_, e) => status.Text = (string)e.UserState;
      worker.RunWorkerCompleted += Finished;
      FormClosing += (_, e) => { if (busy) e.Cancel = true; };
    }

    private void Changed(object sender, EventArgs e) {
      // Disabled first, so a missing path or a failed validation always leaves the button off.
      transfer.Enabled = false;
      if (oldArea.SelectedPath == null || newArea.SelectedPath == null) return;
      try {
        Migration.ValidatePair(oldArea.SelectedPath, newArea.SelectedPath);
        transfer.Enabled = true;
        status.Text = "Всё готово. Нажмите «Перенести данные».";
      } catch (Exception ex) { status.Text = ex.Message; }
    }

    private void RunTransfer(object sender, EventArgs e) {
      // Each Process handle is disposed by using. A process that exits or denies access while it
      // is read throws, and that process is skipped.
      foreach (Process process in Process.GetProcesses()) {
        using (process) {
          try {
            bool minecraft = process.ProcessName.Equals("java", StringComparison.OrdinalIgnoreCase)
              || process.ProcessName.Equals("javaw", StringComparison.OrdinalIgnoreCase);
            if (minecraft && process.MainWindowTitle.IndexOf("Minecraft", StringComparison.OrdinalIgnoreCase) >= 0) {
              MessageBox.Show(this, "Закройте Minecraft перед переносом карты.", "Игра запущена", MessageBoxButtons.OK, MessageBoxIcon.Information);
              return;
            }
          } catch (InvalidOperationException) {
          } catch (Win32Exception) {
          }
        }
      }
      // The drop areas are locked so the paths cannot change while the worker runs.
      busy = true; transfer.Enabled = oldArea.Enabled = newArea.Enabled = false;
      progress.Visible = true; status.Text = "Проверка данных…";
      worker.RunWorkerAsync(new[] { oldArea.SelectedPath, newArea.SelectedPath });
    }

    private void Finished(object sender, RunWorkerCompletedEventArgs e) {
      busy = false; oldArea.Enabled = newArea.Enabled = true; progress.Visible = false;
      if (e.Error != null) {
        // Changed rebuilds the button state from the current selection. The status text it sets is
        // then replaced by the failure message.
        Changed(this, EventArgs.Empty);
        status.Text = "Перенос не завершён.";
        MessageBox.Show(this, "Перенос не завершён.\n\n" + e.Error.Message + "\n\nЗакройте игру и проверьте доступ к выбранным папкам.", "Не удалось перенести карту", MessageBoxButtons.OK, MessageBoxIcon.Error);
        return;
      }
      TransferResult result = (TransferResult)e.Result;
      // After a success the button stays off, and only a new selection can enable it again through
      // Changed.
      transfer.Enabled = false;
      status.Text = "Готово! Карта, закладки JEI и скины перенесены. Можно запускать новую сборку.";
      // A null backup directory means no backup was made. For the map data this gets its own
      // sentence; for recipes and skins the part is left out.
      MessageBox.Show(this, "Данные перенесены. Закладок JEI: " + result.RecipeFileCount + ". Файлов Quick Skin: "
        + result.SkinFileCount + ". Всего файлов: " + result.FileCount + ".\n\n" + (result.BackupDirectory == null
          ? "В новой сборке не было данных Xaero; резервная копия не требовалась."
          : "Резервная копия прежних данных новой сборки:\n" + result.BackupDirectory)
        + (result.RecipeBackupDirectory == null ? "" : "\n\nРезервная копия закладок JEI:\n" + result.RecipeBackupDirectory)
        + (result.SkinBackupDirectory == null ? "" : "\n\nРезервная копия скинов:\n" + result.SkinBackupDirectory),
        "Перенос завершён", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
  }
}
