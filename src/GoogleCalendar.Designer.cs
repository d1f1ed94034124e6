namespace GoogleCalendar
{
    partial class GoogleCalendar
    {
        private System.Windows.Forms.Label Label1;
        private System.Windows.Forms.Timer ExitTimer;

        private void InitializeComponent()
        {
            Label1 = new System.Windows.Forms.Label();
            ExitTimer = new System.Windows.Forms.Timer();
            Label1.Dock = System.Windows.Forms.DockStyle.Fill;
            ExitTimer.Interval = 3000;
            ExitTimer.Tick += new System.EventHandler(ExitTimer_Tick);
            ClientSize = new System.Drawing.Size(480, 80);
            Controls.Add(Label1);
            Text = "Google Kalender";
            Shown += new System.EventHandler(GoogleCalendar_Shown);
        }
    }
}
