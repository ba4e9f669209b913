/*
 * Runs a job supplied by the caller on a BackgroundWorker while this modal window shows a progress
 * bar, then closes itself and keeps any exception in Error. The job receives a callback for
 * reporting a percentage, and the reports reach the bar on the UI thread. The job starts only once
 * the window is shown, and the window refuses to close until the worker has completed. The caller
 * should therefore check Error after ShowDialog returns.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace CpmSd
{
    /// <summary>
    /// Muestra el avance de una operación larga en un hilo propio, de forma que la
    /// ventana siga viva y no confundan un "No responde" con un cuelgue.
    /// </summary>
    internal class Progreso : Form
    {
        private readonly ProgressBar barra = new ProgressBar();
        private readonly BackgroundWorker tarea = new BackgroundWorker();
        private bool acabada;

        /// <summary>
        /// Null on success; otherwise it holds the exception the job threw, taken from
        /// RunWorkerCompleted instead of being raised.
        /// </summary>
        public Exception Error;

        public Progreso(string titulo, Action<Action<int>> trabajo)
        {
            Text = titulo;
            Font = SystemFonts.MessageBoxFont;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false; ControlBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(400, 52);
            barra.SetBounds(16, 16, 368, 20);
            Controls.Add(barra);

            tarea.WorkerReportsProgress = true;
            // The job gets a delegate that wraps ReportProgress, so it can report from the worker
            // thread.
            tarea.DoWork += delegate { trabajo(delegate(int p) { tarea.ReportProgress(p); }); };
            tarea.ProgressChanged += delegate(object o, ProgressChangedEventArgs e)
            {
                // Clamped because ProgressBar rejects values outside its 0–100 range, so a report
                // of 130 shows as 100 and a report of -5 shows as 0.
                barra.Value = Math.Max(0, Math.Min(e.ProgressPercentage, 100));
            };
            tarea.RunWorkerCompleted += delegate(object o, RunWorkerCompletedEventArgs e)
            {
                Error = e.Error;
                // Set before Close so the FormClosing handler lets this close go through.
                acabada = true;
                Close();
            };
            // Blocks every attempt to close while the job runs, Alt+F4 included, since the control
            // box is also hidden.
            FormClosing += delegate(object o, FormClosingEventArgs e) { if (!acabada) e.Cancel = true; };
            // Started on Shown, not in the constructor, so completion never calls Close on a
            // window that is not yet on screen.
            Shown += delegate { tarea.RunWorkerAsync(); };
        }
    }
}
