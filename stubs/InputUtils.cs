// Stand-in for LethalCompanyInputUtils: an LcInputActions gives each of its properties marked [InputAction]
// an InputAction bound to that path when it is constructed.
using System;
using System.Reflection;
using UnityEngine.InputSystem;

namespace LethalCompanyInputUtils.Api
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class InputActionAttribute : Attribute
    {
        public string KbmPath { get; }
        public string Name { get; set; }
        public InputActionAttribute(string kbmPath) { KbmPath = kbmPath; }
    }

    public abstract class LcInputActions
    {
        protected LcInputActions()
        {
            foreach (var p in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var a = p.GetCustomAttribute<InputActionAttribute>();
                if (a != null) p.SetValue(this, new InputAction(a.Name ?? p.Name, a.KbmPath));
            }
        }
    }
}
