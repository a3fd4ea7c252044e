/*
 * A [ScriptedCode] script whose instances append " + Hello" to their target's caption; Run names
 * the current AppDomain.
 */
using System.Windows.Forms;
using CSScriptLibrary;

[ScriptedCode]
public class Hello
{
	public static string ScriptTitle = "Hello";
	public static string[] AppliesTo = { "edit" };

	public Hello(Form mdiParent, Form target)
	{
		target.Text += " + Hello";
	}

	public static string Run()
	{
		return "Hello from " + System.AppDomain.CurrentDomain.FriendlyName;
	}
}
