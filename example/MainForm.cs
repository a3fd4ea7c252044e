using System;
using System.ComponentModel;
using System.Windows.Forms;
using CSScriptLibrary;

namespace Example
{
	/// <summary>
	/// Example host: an MDI window whose editors get instances of the scripts that apply to them.
	/// Started with --separate, each script runs in its own AppDomain.
	/// </summary>
	public class MainForm : Form
	{
		protected ScriptManager manager;
		protected int editors = 0;

		public MainForm(bool separate)
		{
			this.Text = "Script Host";
			this.IsMdiContainer = true;
			this.ClientSize = new System.Drawing.Size(640, 480);
			this.Menu = new MainMenu(new MenuItem[] {
				new MenuItem("&File", new MenuItem[] {
					new MenuItem("&New Editor", new EventHandler(newEditor_Click)),
					new MenuItem("E&xit", new EventHandler(exit_Click))}),
				new MenuItem("&Scripts", new MenuItem[] {
					new MenuItem("&Manager...", new EventHandler(manager_Click)),
					new MenuItem("&Run", new EventHandler(run_Click))})});
			manager = new ScriptManager(separate);
			manager.MdiParent = this;
		}

		// The Script Manager cancels its own closing to stay loaded; the host closes all the same.
		protected override void OnClosing(CancelEventArgs e)
		{
			e.Cancel = false;
			base.OnClosing(e);
		}

		#region Event handling
		private void newEditor_Click(object sender, EventArgs e)
		{
			Form editor = new Form();
			editor.Text = "Editor " + (++editors);
			TextBox text = new TextBox();
			text.Multiline = true;
			text.Dock = DockStyle.Fill;
			editor.Controls.Add(text);
			editor.MdiParent = this;
			editor.Closed += delegate { manager.RemoveChild(editor); };
			manager.AddChild(editor, "TextEditor");
			editor.Show();
		}

		private void exit_Click(object sender, EventArgs e)
		{
			Close();
		}

		private void manager_Click(object sender, EventArgs e)
		{
			manager.Show();
			manager.Activate();
		}

		private void run_Click(object sender, EventArgs e)
		{
			string text = "";
			foreach( object result in manager.CallStaticMethod("Run", new object[0], true) )
				if( result != null )
					text += result + "\n";
			MessageBox.Show(text, "Run");
		}
		#endregion

		[STAThread]
		static void Main(string[] args)
		{
			Application.Run(new MainForm(Array.IndexOf(args, "--separate") >= 0));
		}
	}
}
