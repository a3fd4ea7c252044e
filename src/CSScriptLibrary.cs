/*
 * Keeps a set of compiled C# scripts and attaches script instances to registered forms whose type
 * string matches each script's AppliesTo list. It also stores the script paths in a text file
 * under the startup directory. On construction it reads that file and compiles and loads each path
 * through CSScript; LoadScript then creates instances on the live matching forms. AddChild and
 * RemoveChild register forms and add or drop their instances. The Load, Reload and Unload menu
 * items change the loaded set and rewrite the file. Closing the window only hides it, so the
 * loaded scripts stay in place.
 */
using System;
using System.CodeDom;
using System.Windows.Forms;
using System.Collections;
using System.IO;
using System.Security.Policy;
using Microsoft.CSharp;

namespace CSScriptLibrary
{
	public class ScriptManager : System.Windows.Forms.Form
	{
		#region Constant definitions
		/// <summary>
		/// Appended to Application.StartupPath to give the path of the list file, which holds one
		/// script path per line.
		/// </summary>
		protected static string LOADSCRIPTS= "/plugins/LoadScripts.app";
        /// <summary>
        /// Placeholder for the startup directory in the list file. On save, C:\App\s.cs is written
        /// as *appdir*\s.cs, and on load the placeholder is expanded back to the current startup
        /// path.
        /// </summary>
        protected static string APPDIR = "*appdir*";
		#endregion

		#region Instance data declaration
		protected CSScript scripting;
		/// <summary>
		/// Decides whether Reload can recompile scripts or can only unload them.
		/// </summary>
		protected bool separateAppDomain;

		/// <summary>
		/// FormWithType entries added by AddChild. LoadScript removes the entries whose forms have
		/// been disposed.
		/// </summary>
		protected ArrayList parents;

        private System.Windows.Forms.ListBox scripts;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button close;
        private System.Windows.Forms.Button loadBtn;
        private System.Windows.Forms.ContextMenu contextMenu1;
        private System.Windows.Forms.MenuItem load;
        private System.Windows.Forms.MenuItem reload;
        private System.Windows.Forms.MenuItem unload;
        private System.Windows.Forms.MenuItem menuItem4;
        private System.Windows.Forms.MenuItem selectAll;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;

        private System.ComponentModel.Container components = null;
		#endregion

		public ScriptManager(bool separateDomain)
		{
			this.separateAppDomain = separateDomain;

			InitializeComponent();
			// Created after InitializeComponent and before LoadScriptsFromFile, because loading
			// needs both the list box and this object.
			scripting = new CSScript(separateDomain);
			parents = new ArrayList(10);

			LoadScriptsFromFile();
		}

		private string getScriptsPath()
		{
			return Application.StartupPath+LOADSCRIPTS;
		}

		#region Properties
		public CSScript CSScript
		{
			get{return scripting;}
        }
		#endregion

		#region Public methods
		/// <summary>
		/// The results array is indexed like scripting.Scripts. When errors are suppressed, a
		/// script that throws leaves null in its slot; otherwise the first exception is thrown
		/// again.
		/// </summary>
		public object[] CallStaticMethod(string method, object[] args, bool suppressErrors)
		{
			object[] returns = new object[scripting.Scripts.Count];
			for( int i=0; i<returns.Length; i++ )
			{
				Script script = ((Script)scripting.Scripts[i]);
				try
				{
					returns[i] = script.ExecuteStaticMethod(method, args);
				}
				catch( Exception ex )
				{
					if(!suppressErrors)
						throw ex;
				}
			}
			return returns;
		}
		public void AddChild(Form ch, string type)
		{
			FormWithType form = new FormWithType(ch, type);
			this.parents.Add(form);
			this.InstantiateObjects(form);
		}
		/// <summary>
		/// The break is needed because removing from the ArrayList while the foreach is still
		/// running would throw. Only the first entry for the form is removed, and then every script
		/// drops its instance for that form.
		/// </summary>
		public void RemoveChild(Form ch)
		{
			foreach( FormWithType child in parents )
				if(child.Form == ch)
				{
					parents.Remove(child);
					break;
				}
			foreach( Script script in this.CSScript.Scripts )
				script.RemoveInstance(ch);
		}
		public FormWithType GetChild(int index)
		{
			return (FormWithType)parents[index];
		}
		public FormWithType[] GetChildArray()
		{
			return (FormWithType[])parents.ToArray(typeof(FormWithType));
		}
		#endregion

		#region Loading and executing the compiled code
		/// <summary>
		/// Does a case-insensitive substring test, and "all" matches any type. For example,
		/// {"Editor"} with type "TextEditor" gives "texteditor".IndexOf("editor") of 4, so it
		/// returns true. The entries of applies are lowercased in place, and an empty array returns
		/// false.
		/// </summary>
		private bool isProperType(string[] applies, string type)
		{
			for( int j=0; j<applies.Length; j++ )
			{
				applies[j] = applies[j].ToLower();
				if( applies[j].Equals("all") || type.ToLower().IndexOf(applies[j])>=0 )
					return true;
			}
			return false;
		}
		/// <summary>
		/// Passes MdiParent and the form as constructor arguments. Unlike LoadScript, it skips no
		/// disposed forms and catches no exceptions.
		/// </summary>
		public void InstantiateObjects(FormWithType ch)
		{
			ArrayList sc = scripting.Scripts;
			for( int i=0; i<sc.Count; i++ )
			{
				Script script = (Script)sc[i];
				if(isProperType(script.AppliesTo, ch.Type))
				{
					object[] args = new object[] {this.MdiParent, ch.Form};
					script.CreateInstance( ch.Form , args );
				}
			}
		}
		#endregion

		#region Script File Operations
		private void PopulateListBox()
		{
			// Sorting first keeps list item i in line with Scripts[i], which Reload relies on.
			scripting.Sort();
			scripts.Items.Clear();

			foreach( Script script in scripting.Scripts )
				scripts.Items.Add( script.ScriptTitle );
		}
		/// <summary>
		/// Returns the loaded script's path, or null. Any exception is shown in a message box and
		/// then swallowed.
		/// </summary>
		private string CompileAndLoadScript(string path)
		{
			try
			{
				Script script = scripting.CompileAndLoad(path);
				if( script != null )
				{
					LoadScript(script);
					return script.ScriptPath;
				}
				else
					return null;
			}
			catch( Exception ex )
			{
				MessageBox.Show("" + ex.Message + "\n\n" + ex.Source + "\n\n" + ex.StackTrace);
				return null;
			}
		}
		/// <summary>
		/// Creates an instance on each live matching form and ignores failures. It then removes
		/// disposed forms from the list; the i-- keeps the index on the element that shifted into
		/// place.
		/// </summary>
		private void LoadScript(Script sc)
		{
			object[] args = new object[2];
			args[0] = this.MdiParent;
			string[] types = sc.AppliesTo;
			for( int i=0; i<parents.Count; i++)
			{
				FormWithType ch = GetChild(i);
				if( !ch.Form.IsDisposed && isProperType(types, ch.Type))
				{
					args[1] = ch.Form;
					try{ sc.CreateInstance(ch.Form, args); }
					catch {}
				}
			}

			for( int i=0; i<parents.Count; i++ )
			{
				FormWithType form = GetChild(i);
				if(form.Form.IsDisposed)
				{
					parents.RemoveAt(i);
					i--;
				}
			}
		}
		/// <summary>
		/// Each line is trimmed, its placeholder is expanded, and it is compiled. An exception on
		/// one line is swallowed so the remaining lines still load. If the file cannot be opened,
		/// the outer catch leaves the list empty.
		/// </summary>
		private void LoadScriptsFromFile()
		{
			System.IO.StreamReader sr=null;
			try
			{
                sr = new StreamReader(getScriptsPath());
				string line=null;
				while( (line = sr.ReadLine()) != null)
				{
					line = line.Trim();
					string startupPath = Application.StartupPath;
					if( line.IndexOf(APPDIR) >= 0 )
                        line = line.Replace(APPDIR, startupPath);
					bool already=false;
					try
					{
						string loadPath = CompileAndLoadScript( line );
                        for( int j=0; j<this.scripts.Items.Count; j++ )
							if(loadPath.ToLower().Equals( ((string)scripts.Items[j]).ToLower() ))
							{
								already = true;
							}
					}
					catch {}
				}
				sr.Close();
				PopulateListBox();
			}
			catch
			{
				if( sr != null )
					sr.Close();
			}
		}
		private void SaveScriptsToFile()
		{
			// Overwrites the file with the current set of scripts.
			System.IO.StreamWriter sw = new StreamWriter(getScriptsPath(), false);
			for( int i=0; i<scripting.Scripts.Count; i++ )
			{
				string path = ((Script)scripting.Scripts[i]).ScriptPath;
				string startupPath = Application.StartupPath;
				if(path.IndexOf(startupPath) >= 0)
                    path = path.Replace(startupPath, APPDIR);
				sw.WriteLine(path);
			}

			sw.Close();
		}
		#endregion

		#region Windows Form Designer generated code
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
        private void InitializeComponent()
        {
            this.scripts = new System.Windows.Forms.ListBox();
            this.contextMenu1 = new System.Windows.Forms.ContextMenu();
            this.load = new System.Windows.Forms.MenuItem();
            this.reload = new System.Windows.Forms.MenuItem();
            this.unload = new System.Windows.Forms.MenuItem();
            this.menuItem4 = new System.Windows.Forms.MenuItem();
            this.selectAll = new System.Windows.Forms.MenuItem();
            this.label1 = new System.Windows.Forms.Label();
            this.loadBtn = new System.Windows.Forms.Button();
            this.close = new System.Windows.Forms.Button();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.SuspendLayout();
            // 
            // scripts
            // 
            this.scripts.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.scripts.ContextMenu = this.contextMenu1;
            this.scripts.Location = new System.Drawing.Point(8, 24);
            this.scripts.Name = "scripts";
            this.scripts.SelectionMode = System.Windows.Forms.SelectionMode.MultiExtended;
            this.scripts.Size = new System.Drawing.Size(280, 199);
            this.scripts.TabIndex = 0;
            // 
            // contextMenu1
            // 
            this.contextMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[]{
                        this.load,
                        this.reload,
                        this.unload,
                        this.menuItem4,
                        this.selectAll});
            // 
            // load
            // 
            this.load.Index = 0;
            this.load.Shortcut = System.Windows.Forms.Shortcut.CtrlL;
            this.load.Text = "Load";
            this.load.Click += new System.EventHandler(this.load_Click);
            // 
            // reload
            // 
            this.reload.Index = 1;
            this.reload.Shortcut = System.Windows.Forms.Shortcut.CtrlR;
            this.reload.Text = "Reload";
            this.reload.Click += new System.EventHandler(this.reload_Click);
            // 
            // unload
            // 
            this.unload.Index = 2;
            this.unload.Shortcut = System.Windows.Forms.Shortcut.Del;
            this.unload.Text = "Unload";
            this.unload.Click += new System.EventHandler(this.unload_Click);
            // 
            // menuItem4
            // 
            this.menuItem4.Index = 3;
            this.menuItem4.Text = "-";
            // 
            // selectAll
            // 
            this.selectAll.Index = 4;
            this.selectAll.Shortcut = System.Windows.Forms.Shortcut.CtrlA;
            this.selectAll.Text = "Select All";
            this.selectAll.Click += new System.EventHandler(this.selectAll_Click);
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(8, 8);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(96, 16);
            this.label1.TabIndex = 1;
            this.label1.Text = "Loaded Scripts:";
            // 
            // loadBtn
            // 
            this.loadBtn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.loadBtn.Location = new System.Drawing.Point(120, 232);
            this.loadBtn.Name = "loadBtn";
            this.loadBtn.Size = new System.Drawing.Size(80, 32);
            this.loadBtn.TabIndex = 2;
            this.loadBtn.Text = "Load";
            this.loadBtn.Click += new System.EventHandler(this.loadBtn_Click);
            // 
            // close
            // 
            this.close.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.close.Location = new System.Drawing.Point(208, 232);
            this.close.Name = "close";
            this.close.Size = new System.Drawing.Size(80, 32);
            this.close.TabIndex = 3;
            this.close.Text = "Close";
            this.close.Click += new System.EventHandler(this.close_Click);
            // 
            // ScriptManager
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(296, 270);
            this.Controls.Add(this.close);
            this.Controls.Add(this.loadBtn);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.scripts);
            this.MaximizeBox = false;
            this.Name = "ScriptManager";
            this.ShowInTaskbar = false;
            this.Text = "Script Manager";
            this.Closing += new System.ComponentModel.CancelEventHandler(this.ScriptManager_Closing);
            this.ResumeLayout(false);
        }
		#endregion

		#region Event handling
		private void loadBtn_Click(object sender, System.EventArgs e)
		{
			load_Click(null, null);
		}

		private void close_Click(object sender, System.EventArgs e)
		{
			Visible = false;
		}

		/// <summary>
		/// Handles several selected files. Any path already loaded is skipped, using a
		/// case-insensitive comparison. Afterwards the list is refreshed and the file is saved.
		/// </summary>
		private void load_Click(object sender, System.EventArgs e)
		{
			openFileDialog1.Filter = "C# files (*.cs)|*.cs|All files (*.*)|*.*";
			if( openFileDialog1.ShowDialog()==DialogResult.OK )
			{
				for( int i=0; i<openFileDialog1.FileNames.Length; i++ )
				{
					bool scriptLoaded = false;
					string selectedPath = openFileDialog1.FileNames[i];

					foreach( Script script in scripting.Scripts )
						if (selectedPath.ToLower().Equals(script.ScriptPath.ToLower()))
							scriptLoaded = true;
					if(!scriptLoaded)
						CompileAndLoadScript(selectedPath);
					else
						MessageBox.Show(selectedPath + " is already on the list", "BRE");
				}
				PopulateListBox();
				SaveScriptsToFile();
			}
		}
		private void reload_Click(object sender, System.EventArgs e)
		{
			// Reload without a separate AppDomain only unloads the script, because the assembly
			// stays in the process until restart. With one, the script's domain is unloaded and
			// its file compiled and loaded again. Going down keeps Scripts[i] on list item i.
			if(!separateAppDomain)
				unload_Click(null, null);
			else
			{
				for( int i=scripts.Items.Count-1; i>=0; i-- )
					if( scripts.GetSelected(i) )
					{
						string path = ((Script)scripting.Scripts[i]).ScriptPath;
						scripting.Unload( (string) scripts.Items[i] );
						CompileAndLoadScript(path);
					}
				PopulateListBox();
				SaveScriptsToFile();
			}
		}
		private void unload_Click(object sender, System.EventArgs e)
		{
			// After an item is removed, i-- keeps the loop on the item that moved into slot i.
			for( int i=0; i<scripts.Items.Count; i++ )
				if( scripts.GetSelected(i) )
				{
					if(!separateAppDomain)
						MessageBox.Show("You must restart the application in order to properly reload this script.");
					scripting.Unload( (string) scripts.Items[i] );
					scripts.Items.RemoveAt(i);
					i--;
				}
			SaveScriptsToFile();
		}
		private void selectAll_Click(object sender, System.EventArgs e)
		{
			for( int i=0; i<scripts.Items.Count; i++)
				scripts.SetSelected(i, true);
		}

		private void ScriptManager_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Cancels the close and hides the form instead, so the form and its loaded scripts
			// remain.
			e.Cancel=true;
			Visible=false;
		}
		#endregion
	}

	/// <summary>
	/// Pairs a form with the type string that isProperType matches against a script's AppliesTo
	/// list.
	/// </summary>
	public class FormWithType
	{
		protected Form form;
		protected string type;

		public FormWithType(Form frm, string type)
		{
			this.type = type;
			form = frm;
		}

		public Form Form{get{return form;}}
		public string Type{get{return type;}}
	}
}
