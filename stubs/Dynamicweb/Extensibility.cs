// Stand-in for the Dynamicweb platform: the add-in attributes, editor types and notifications the add-in uses.
using System;
using System.Collections;

namespace Dynamicweb.Extensibility.AddIns
{
    [AttributeUsage(AttributeTargets.Class)]
    public class AddInNameAttribute(string name) : Attribute
    {
        public string Name { get; } = name;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class AddInLabelAttribute(string label) : Attribute
    {
        public string Label { get; } = label;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class AddInDescriptionAttribute(string description) : Attribute
    {
        public string Description { get; } = description;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class AddInIgnoreAttribute(bool ignore) : Attribute
    {
        public bool Ignore { get; } = ignore;
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class AddInParameterAttribute(string name) : Attribute
    {
        public string Name { get; } = name;
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class AddInParameterEditorAttribute(Type editorType, string options) : Attribute
    {
        public Type EditorType { get; } = editorType;

        public string Options { get; } = options;
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class AddInParameterGroupAttribute(string name) : Attribute
    {
        public string Name { get; } = name;
    }
}

namespace Dynamicweb.Extensibility.Editors
{
    public interface IDropDownOptions
    {
        Hashtable GetOptions(string dropdownName);
    }

    // The platform's settings screen is not rebuilt: the editors are types only.
    public class DropDownParameterEditor
    {
    }

    public class TextParameterEditor
    {
    }

    public class IntegerNumberParameterEditor
    {
    }

    public class YesNoParameterEditor
    {
    }
}

namespace Dynamicweb.Extensibility.Notifications
{
    public class NotificationArgs
    {
    }

    public static class NotificationManager
    {
        // The stand-in has no subscribers.
        public static void Notify(string notification, NotificationArgs args)
        {
            Console.WriteLine("Notification: " + notification);
        }
    }
}
