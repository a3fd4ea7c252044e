using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.CSharp;

namespace CSScriptLibrary
{
	public class CSScript
	{
		#region Instance data declaration
		protected bool separateDomain;
		protected ArrayList scripts = new ArrayList();
		// The AppDomain of each script, by Script; null where scripts share the host's domain.
		protected Hashtable domains = new Hashtable();
		#endregion

		public CSScript(bool separateDomain)
		{
			this.separateDomain = separateDomain;
		}

		#region Properties
		public ArrayList Scripts
		{
			get{return scripts;}
		}
		#endregion

		#region Public methods
		public void Sort()
		{
			scripts.Sort(new TitleComparer());
		}
		/// <summary>
		/// Compiles the file and adds its script to Scripts. Returns null when the file holds no
		/// [ScriptedCode] class; throws with the compiler's errors when it doesn't compile.
		/// </summary>
		public Script CompileAndLoad(string path)
		{
			AppDomain domain = null;
			Script script;
			if( separateDomain )
			{
				AppDomain current = AppDomain.CurrentDomain;
				domain = AppDomain.CreateDomain(Path.GetFileName(path), current.Evidence, current.SetupInformation);
				script = (Script)domain.CreateInstanceAndUnwrap(typeof(Script).Assembly.FullName, typeof(Script).FullName);
			}
			else
				script = new Script();
			bool loaded = false;
			try
			{
				loaded = script.Load(path);
			}
			finally
			{
				if( !loaded && domain != null )
					AppDomain.Unload(domain);
			}
			if( !loaded )
				return null;
			scripts.Add(script);
			domains[script] = domain;
			return script;
		}
		/// <summary>
		/// Removes the first script with that title. Its assembly goes only with its own domain.
		/// </summary>
		public void Unload(string title)
		{
			foreach( Script script in scripts )
				if( script.ScriptTitle == title )
				{
					scripts.Remove(script);
					AppDomain domain = (AppDomain)domains[script];
					domains.Remove(script);
					if( domain != null )
						AppDomain.Unload(domain);
					break;
				}
		}
		#endregion

		private class TitleComparer : IComparer
		{
			public int Compare(object x, object y)
			{
				return String.Compare(((Script)x).ScriptTitle, ((Script)y).ScriptTitle);
			}
		}
	}

	/// <summary>
	/// One compiled script: its [ScriptedCode] class and the instances made of it, one per form.
	/// Lives in the script's own AppDomain when scripts are kept apart.
	/// </summary>
	public class Script : MarshalByRefObject
	{
		#region Instance data declaration
		protected string scriptPath;
		protected string scriptTitle;
		protected string[] appliesTo;
		protected Type type;
		protected Hashtable instances = new Hashtable();
		#endregion

		#region Properties
		public string ScriptPath
		{
			get{return scriptPath;}
		}
		public string ScriptTitle
		{
			get{return scriptTitle;}
		}
		public string[] AppliesTo
		{
			get{return appliesTo;}
		}
		#endregion

		#region Public methods
		public bool Load(string path)
		{
			CompilerParameters options = new CompilerParameters(new string[] {
				"System.dll", "System.Drawing.dll", "System.Windows.Forms.dll", typeof(Script).Assembly.Location });
			options.GenerateInMemory = true;
			CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromFile(options, path);
			if( results.Errors.HasErrors )
			{
				string message = "Errors compiling " + path + ":";
				foreach( CompilerError error in results.Errors )
					if( !error.IsWarning )
						message += "\nline " + error.Line + ": " + error.ErrorText;
				throw new Exception(message);
			}
			foreach( Type t in results.CompiledAssembly.GetExportedTypes() )
				if( t.IsDefined(typeof(ScriptedCodeAttribute), false) )
				{
					type = t;
					scriptPath = path;
					scriptTitle = (string)GetStatic("ScriptTitle");
					if( scriptTitle == null )
						scriptTitle = Path.GetFileNameWithoutExtension(path);
					appliesTo = (string[])GetStatic("AppliesTo");
					if( appliesTo == null )
						appliesTo = new string[0];
					return true;
				}
			return false;
		}
		public object ExecuteStaticMethod(string method, object[] args)
		{
			MethodInfo info = type.GetMethod(method, BindingFlags.Public | BindingFlags.Static);
			if( info == null )
				throw new MissingMethodException(type.FullName, method);
			return info.Invoke(null, args);
		}
		public void CreateInstance(Form form, object[] args)
		{
			instances[form] = Activator.CreateInstance(type, args);
		}
		public void RemoveInstance(Form form)
		{
			instances.Remove(form);
		}
		// Scripts in other domains stay reachable for as long as the host runs.
		public override object InitializeLifetimeService()
		{
			return null;
		}
		#endregion

		private object GetStatic(string name)
		{
			FieldInfo field = type.GetField(name, BindingFlags.Public | BindingFlags.Static);
			if( field != null )
				return field.GetValue(null);
			PropertyInfo property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Static);
			return property == null ? null : property.GetValue(null, null);
		}
	}
}
