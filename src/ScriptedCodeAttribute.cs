/*
 * Declares a data-free marker attribute; without AttributeUsage it can apply to any target.
 */
using System;

namespace CSScriptLibrary
{
    public class ScriptedCodeAttribute : Attribute
    {
        public ScriptedCodeAttribute() { }
    }
}
