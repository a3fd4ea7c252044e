/*
 * Tests ScriptManager and CSScript end to end: each test writes small [ScriptedCode] sources into
 * its own temporary directory, loads them in the host's domain or in separate ones, and checks
 * titles, instances on MDI children, static calls, unloading, reloading and the saved list.
 * Private dialog members are reached by reflection, through Call, which also answers modal boxes,
 * and through List. Each test empties plugins/LoadScripts.app first and afterwards, and deletes
 * plugins again if it created it.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using CSScriptLibrary;

// One class, so that no two tests share plugins/LoadScripts.app at once.
public class ScriptManagerTests : IDisposable
{
	static string plugins = Path.Combine(Application.StartupPath, "plugins");
	static string list = Path.Combine(plugins, "LoadScripts.app");
	/// <summary>
	/// Field initializers run before the constructor body creates the directory, so this records
	/// whether plugins existed before the test.
	/// </summary>
	bool madePlugins = !Directory.Exists(plugins);
	string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
	Form host = new Form();
	/// <summary>
	/// Static, so it counts across calls; the last test resets it before checking.
	/// </summary>
	static int answered; // message boxes that Call has answered

	public ScriptManagerTests()
	{
		Directory.CreateDirectory(plugins);
		// Empties the saved list so that a new manager starts with no listed scripts.
		File.WriteAllText(list, "");
		host.IsMdiContainer = true;
		host.Text = "Host";
	}

	public void Dispose()
	{
		Directory.Delete(dir, true);
		if( madePlugins )
			Directory.Delete(plugins, true);
		else
			File.WriteAllText(list, "");
	}

	// A [ScriptedCode] class whose instances append "+Title@MdiParent" to the target's caption.
	string Write(string path, string members)
	{
		path = Path.Combine(dir, path);
		File.WriteAllText(path, "using System; using System.Windows.Forms; using CSScriptLibrary;\n" +
			"[ScriptedCode] public class S {\n" + members + "\n" +
			"public S(Form parent, Form target) { target.Text += \"+\" + ScriptTitle + \"@\" + parent.Text; } }");
		return path;
	}

	string Write(string path, string title, string appliesTo)
	{
		return Write(path, "public static string ScriptTitle = \"" + title + "\";" +
			" public static string[] AppliesTo = {" + appliesTo + "};" +
			" public static string Run() { return ScriptTitle + \" in \" + AppDomain.CurrentDomain.FriendlyName; }");
	}

	ScriptManager Manager(bool separate)
	{
		ScriptManager manager = new ScriptManager(separate);
		manager.MdiParent = host;
		return manager;
	}

	// Calls a private member of the dialog and answers OK to each message box it shows.
	static object Call(ScriptManager manager, string method, params object[] args)
	{
		// A Windows Forms timer ticks only while messages are pumped, as they are inside a modal
		// dialog's loop, so it can answer boxes the invoked method shows.
		Timer timer = new Timer();
		timer.Interval = 100;
		timer.Tick += delegate
		{
			foreach( Form form in new ArrayList(Application.OpenForms) )
				if( form.Modal )
				{
					// Setting DialogResult on a modal form closes it.
					form.DialogResult = DialogResult.OK;
					answered++;
				}
		};
		timer.Start();
		try
		{
			// Reflection wraps an exception thrown by the method in a TargetInvocationException.
			return typeof(ScriptManager).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(manager, args);
		}
		finally
		{
			// Stops the timer so that it answers no box after the call.
			timer.Dispose();
		}
	}

	static ListBox List(ScriptManager manager)
	{
		return (ListBox)typeof(ScriptManager).GetField("scripts", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager);
	}

	[Fact]
	public void CompileAndLoadReadsTitleAndAppliesTo()
	{
		ScriptManager manager = Manager(false);
		string path = Write("a.cs", "A", "\"edit\"");
		Script script = manager.CSScript.CompileAndLoad(path);
		Assert.Same(script, manager.CSScript.Scripts[0]);
		Assert.Equal(path, script.ScriptPath);
		Assert.Equal("A", script.ScriptTitle);
		Assert.Equal(new string[] {"edit"}, script.AppliesTo);

		// ScriptTitle is declared but null, so the title falls back to the file name, "Plain";
		// with no AppliesTo, Load sets an empty array.
		script = manager.CSScript.CompileAndLoad(Write("Plain.cs", "public static string ScriptTitle;"));
		Assert.Equal("Plain", script.ScriptTitle);
		Assert.Empty(script.AppliesTo);
	}

	[Fact]
	public void CompileErrorsThrowAndUnmarkedFilesLoadNothing()
	{
		ScriptManager manager = Manager(true);
		Exception ex = Assert.Throws<Exception>(() => manager.CSScript.CompileAndLoad(Write("bad.cs", "int x = ;")));
		Assert.Contains("line 3: Unexpected symbol", ex.Message);

		string path = Path.Combine(dir, "none.cs");
		File.WriteAllText(path, "public class NotAScript {}");
		// With no [ScriptedCode] class, Load returns false, the new domain is unloaded and nothing
		// is added.
		Assert.Null(manager.CSScript.CompileAndLoad(path));
		Assert.Empty(manager.CSScript.Scripts);
	}

	[Fact]
	public void AddChildInstantiatesMatchingScriptsAndRemoveChildDropsThem()
	{
		ScriptManager manager = Manager(false);
		manager.CSScript.CompileAndLoad(Write("e.cs", "E", "\"EDIT\""));
		manager.CSScript.CompileAndLoad(Write("all.cs", "All", "\"all\""));
		manager.CSScript.CompileAndLoad(Write("v.cs", "V", "\"viewer\""));
		Form editor = new Form();
		manager.AddChild(editor, "TextEditor");
		// The expected caption shows that "EDIT" and "all" match a "TextEditor" while "viewer"
		// does not.
		Assert.Equal("+E@Host+All@Host", editor.Text);

		manager.RemoveChild(editor);
		Assert.Empty(manager.GetChildArray());
		FieldInfo instances = typeof(Script).GetField("instances", BindingFlags.NonPublic | BindingFlags.Instance);
		foreach( Script script in manager.CSScript.Scripts )
			Assert.Empty((Hashtable)instances.GetValue(script));
	}

	[Fact]
	public void ScriptLoadedLaterGetsInstancesForRegisteredWindows()
	{
		ScriptManager manager = Manager(false);
		Form editor = new Form(), closed = new Form();
		manager.AddChild(editor, "TextEditor");
		manager.AddChild(closed, "TextEditor");
		// The disposed form is expected to be dropped from the children, leaving only editor.
		closed.Dispose();
		Call(manager, "CompileAndLoadScript", Write("e.cs", "E", "\"edit\""));
		Assert.Equal("+E@Host", editor.Text);
		Assert.Equal(new FormWithType[] {manager.GetChild(0)}, manager.GetChildArray());
		Assert.Same(editor, manager.GetChild(0).Form);
	}

	[Fact]
	public void CallStaticMethodReturnsInScriptsOrder()
	{
		ScriptManager manager = Manager(false);
		manager.CSScript.CompileAndLoad(Write("a.cs", "A", ""));
		manager.CSScript.CompileAndLoad(Write("b.cs", "public static string ScriptTitle = \"B\";"));
		manager.CSScript.CompileAndLoad(Write("c.cs", "C", ""));
		string domain = " in " + AppDomain.CurrentDomain.FriendlyName;
		// B has no Run; with true its slot is expected to be null, and with false the
		// MissingMethodException is expected to propagate.
		Assert.Equal(new object[] {"A" + domain, null, "C" + domain}, manager.CallStaticMethod("Run", new object[0], true));
		Assert.Throws<MissingMethodException>(() => manager.CallStaticMethod("Run", new object[0], false));
	}

	[Fact]
	public void SeparateDomainsRunEachScriptAndUnloadGoesWithIt()
	{
		ScriptManager manager = Manager(true);
		Script a = manager.CSScript.CompileAndLoad(Write("a.cs", "A", "\"edit\""));
		string b = Write("b.cs", "B", "\"edit\"");
		manager.CSScript.CompileAndLoad(b);
		Form editor = new Form();
		manager.AddChild(editor, "TextEditor");
		Assert.Equal("+A@Host+B@Host", editor.Text);
		// Each domain is named after its script's file name, so Run reports "a.cs" and "b.cs".
		Assert.Equal(new object[] {"A in a.cs", "B in b.cs"}, manager.CallStaticMethod("Run", new object[0], false));

		Call(manager, "PopulateListBox");
		List(manager).SetSelected(0, true);
		Call(manager, "unload_Click", null, null);
		Assert.Equal(new string[] {"B"}, List(manager).Items.Cast<string>());
		Assert.Equal("B", ((Script)Assert.Single(manager.CSScript.Scripts)).ScriptTitle);
		// A's domain has been unloaded, so calls on its proxy throw.
		Assert.Throws<AppDomainUnloadedException>(() => a.ExecuteStaticMethod("Run", new object[0]));
		Assert.Equal(b + Environment.NewLine, File.ReadAllText(list));
	}

	[Fact]
	public void ReloadInSeparateDomainsCompilesTheEditedFiles()
	{
		ScriptManager manager = Manager(true);
		Form editor = new Form();
		manager.AddChild(editor, "TextEditor");
		string r = Write("r.cs", "R", "\"viewer\""), q = Write("q.cs", "Q", "\"viewer\"");
		Call(manager, "CompileAndLoadScript", r);
		Call(manager, "CompileAndLoadScript", q);
		Call(manager, "PopulateListBox");
		// Both scripts apply only to "viewer", so the editor's caption is unchanged.
		Assert.Equal("", editor.Text);

		Write("r.cs", "R", "\"edit\"");
		Write("q.cs", "Q", "\"edit\"");
		Call(manager, "selectAll_Click", null, null);
		Call(manager, "reload_Click", null, null);
		Assert.Equal("+R@Host+Q@Host", editor.Text);
		// The list is expected in title order, Q before R.
		Assert.Equal(new object[] {"Q", "R"}, List(manager).Items.Cast<object>());
		Assert.Equal(q + Environment.NewLine + r + Environment.NewLine, File.ReadAllText(list));
	}

	[Fact]
	public void NewManagerLoadsTheSavedListWithAppDir()
	{
		string path = Path.Combine(plugins, "Listed.cs");
		File.Copy(Write("Listed.cs", "Listed", ""), path, true);
		// The *appdir* token is expected to stand for Application.StartupPath, which plugins is
		// built from.
		File.WriteAllText(list, "*appdir*/plugins/Listed.cs" + Environment.NewLine);
		ScriptManager manager = Manager(false);
		Script script = (Script)Assert.Single(manager.CSScript.Scripts);
		Assert.Equal(path, script.ScriptPath);
		Assert.Equal("Listed", script.ScriptTitle);

		File.WriteAllText(list, "");
		answered = 0;
		Call(manager, "SaveScriptsToFile");
		Assert.Equal("*appdir*/plugins/Listed.cs" + Environment.NewLine, File.ReadAllText(list));
		// Saving a list whose scripts all load is expected to show no message box.
		Assert.Equal(0, answered);
	}
}
