// Stand-in for Windows UI Automation (UIAutomationClient and UIAutomationTypes), which Mono lacks:
// the members of System.Windows.Automation that the Best Practice interface calls. It reads the
// live control tree of the Best Practice stand-in (stubs/BestPractice), which that process serves
// over the byte-mode named pipe "BestPracticeUIA", and asks it to Expand, Collapse, Invoke, Select
// and Close there. One line goes each way: "TREE" is answered by one line a node (id, parent,
// name, automation id, control type, localized control type, process id, native window, patterns,
// value, selected, tab-separated) and an empty line; an action "VERB<TAB>id" by "OK" or "GONE".
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;

namespace System.Windows.Automation
{
	public enum TreeScope
	{
		Element = 1,
		Children = 2,
		Descendants = 4,
		Subtree = 7,
	}

	public class AutomationIdentifier
	{
		public string ProgrammaticName { get; }
		internal AutomationIdentifier(string name) { ProgrammaticName = name; }
	}

	public class AutomationProperty : AutomationIdentifier
	{
		internal readonly Func<AutomationElement.AutomationElementInformation, object> Read;
		internal AutomationProperty(string name, Func<AutomationElement.AutomationElementInformation, object> read) : base(name) { Read = read; }
	}

	public class AutomationPattern : AutomationIdentifier
	{
		internal AutomationPattern(string name) : base(name) { }
	}

	public class ControlType : AutomationIdentifier
	{
		private ControlType(string name) : base(name) { }
		public static readonly ControlType Window = new ControlType("Window");
		public static readonly ControlType Pane = new ControlType("Pane");
		public static readonly ControlType ToolBar = new ControlType("ToolBar");
		public static readonly ControlType Button = new ControlType("Button");
		public static readonly ControlType MenuBar = new ControlType("MenuBar");
		public static readonly ControlType Menu = new ControlType("Menu");
		public static readonly ControlType MenuItem = new ControlType("MenuItem");
		public static readonly ControlType Edit = new ControlType("Edit");
		public static readonly ControlType Text = new ControlType("Text");
		public static readonly ControlType List = new ControlType("List");
		public static readonly ControlType ListItem = new ControlType("ListItem");
		public static readonly ControlType ComboBox = new ControlType("ComboBox");

		/// <summary>
		/// Only these twelve types are known here, so any other name read from the pipe gives a
		/// null ControlType, whereas UI Automation defines many more control types.
		/// </summary>
		internal static ControlType Find(string name) =>
			new[] { Window, Pane, ToolBar, Button, MenuBar, Menu, MenuItem, Edit, Text, List, ListItem, ComboBox }.FirstOrDefault(t => t.ProgrammaticName == name);
	}

	public abstract class Condition
	{
		public static readonly Condition TrueCondition = new TrueCondition();
		internal abstract bool Matches(AutomationElement element);
	}

	internal sealed class TrueCondition : Condition
	{
		internal override bool Matches(AutomationElement element) => true;
	}

	public class PropertyCondition : Condition
	{
		public AutomationProperty Property { get; }
		public object Value { get; }

		public PropertyCondition(AutomationProperty property, object value)
		{
			Property = property;
			Value = value;
		}

		internal override bool Matches(AutomationElement element) => Equals(Property.Read(element.Current), Value);
	}

	public class ElementNotAvailableException : Exception
	{
		public ElementNotAvailableException() { }
		public ElementNotAvailableException(string message) : base(message) { }
	}

	public class AutomationElementCollection : IEnumerable
	{
		private readonly List<AutomationElement> Elements;
		internal AutomationElementCollection(List<AutomationElement> elements) { Elements = elements; }
		public int Count => Elements.Count;
		public AutomationElement this[int index] => Elements[index];
		public IEnumerator GetEnumerator() => Elements.GetEnumerator();
	}

	public sealed class AutomationElement
	{
		public struct AutomationElementInformation
		{
			public string Name { get; internal set; }
			public string AutomationId { get; internal set; }
			public ControlType ControlType { get; internal set; }
			public string LocalizedControlType { get; internal set; }
			public int ProcessId { get; internal set; }
			public int NativeWindowHandle { get; internal set; }
			public bool IsEnabled { get; internal set; }
		}

		public static readonly AutomationProperty NameProperty = new AutomationProperty("AutomationElementIdentifiers.NameProperty", i => i.Name);
		public static readonly AutomationProperty AutomationIdProperty = new AutomationProperty("AutomationElementIdentifiers.AutomationIdProperty", i => i.AutomationId);
		public static readonly AutomationProperty ControlTypeProperty = new AutomationProperty("AutomationElementIdentifiers.ControlTypeProperty", i => i.ControlType);
		public static readonly AutomationProperty LocalizedControlTypeProperty = new AutomationProperty("AutomationElementIdentifiers.LocalizedControlTypeProperty", i => i.LocalizedControlType);
		public static readonly AutomationProperty ProcessIdProperty = new AutomationProperty("AutomationElementIdentifiers.ProcessIdProperty", i => i.ProcessId);

		internal const string PipeName = "BestPracticeUIA";

		internal readonly string Id;
		internal readonly string[] Patterns;
		internal readonly string Value;
		internal readonly bool IsSelected;
		/// <summary>
		/// A snapshot taken when the tree was read, unlike UI Automation, whose Current fetches
		/// live values on each read; a new FindFirst or FindAll is needed to see changes.
		/// </summary>
		public AutomationElementInformation Current { get; }

		private AutomationElement(string id, AutomationElementInformation current, string[] patterns, string value, bool isSelected)
		{
			Id = id;
			Current = current;
			Patterns = patterns;
			Value = value;
			IsSelected = isSelected;
		}

		/// <summary>
		/// The desktop: its children are the top-level windows of the served tree.
		/// </summary>
		public static AutomationElement RootElement { get; } = new AutomationElement("", new AutomationElementInformation { Name = "Desktop", ControlType = ControlType.Pane, IsEnabled = true }, new string[0], null, false);

		public AutomationElement FindFirst(TreeScope scope, Condition condition) => Find(scope, condition).FirstOrDefault();

		public AutomationElementCollection FindAll(TreeScope scope, Condition condition) => new AutomationElementCollection(Find(scope, condition).ToList());

		private IEnumerable<AutomationElement> Find(TreeScope scope, Condition condition)
		{
			var tree = ReadTree();
			if (Id.Length > 0 && !tree.ContainsKey(Id))
				throw new ElementNotAvailableException("The element is no longer there");
			var found = new List<AutomationElement>();
			if ((scope & TreeScope.Element) != 0 && condition.Matches(this))
				found.Add(this);
			var pending = new Queue<string>(new[] { Id });
			while (pending.Count > 0)
			{
				string parent = pending.Dequeue();
				// Children are searched whatever the scope, so a scope of Element alone still
				// returns matching children, unlike UI Automation, which searches them only when
				// the scope includes Children.
				foreach (var child in tree.Values.Where(e => e.Parent == parent).Select(e => e.Element))
				{
					if (condition.Matches(child))
						found.Add(child);
					if ((scope & TreeScope.Descendants) != 0)
						pending.Enqueue(child.Id);
				}
			}
			return found;
		}

		public object GetCurrentPattern(AutomationPattern pattern)
		{
			if (!TryGetCurrentPattern(pattern, out object patternObject))
				throw new InvalidOperationException("The element does not support " + pattern.ProgrammaticName);
			return patternObject;
		}

		public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject)
		{
			patternObject = null;
			if (!Patterns.Contains(pattern.ProgrammaticName))
				return false;
			if (pattern == InvokePattern.Pattern) patternObject = new InvokePattern(this);
			else if (pattern == ValuePattern.Pattern) patternObject = new ValuePattern(this);
			else if (pattern == ExpandCollapsePattern.Pattern) patternObject = new ExpandCollapsePattern(this);
			else if (pattern == WindowPattern.Pattern) patternObject = new WindowPattern(this);
			else if (pattern == SelectionItemPattern.Pattern) patternObject = new SelectionItemPattern(this);
			return patternObject != null;
		}

		internal void Act(string verb)
		{
			if (Ask(verb + "\t" + Id).FirstOrDefault() != "OK")
				throw new ElementNotAvailableException(verb + ": the element is no longer there");
		}

		private sealed class Node
		{
			public string Parent;
			public AutomationElement Element;
		}

		private static Dictionary<string, Node> ReadTree()
		{
			var tree = new Dictionary<string, Node>();
			foreach (var line in Ask("TREE"))
			{
				var f = line.Split('\t');
				// IsEnabled is always true here, unlike UI Automation, which reports whether the
				// control really accepts input.
				var info = new AutomationElementInformation
				{
					Name = f[2],
					AutomationId = f[3],
					ControlType = ControlType.Find(f[4]),
					LocalizedControlType = f[5],
					ProcessId = int.Parse(f[6]),
					NativeWindowHandle = int.Parse(f[7]),
					IsEnabled = true,
				};
				var patterns = f[8].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
				tree[f[0]] = new Node { Parent = f[1], Element = new AutomationElement(f[0], info, patterns, f[9], f[10] == "1") };
			}
			return tree;
		}

		/// <summary>
		/// One request to the served tree; no Best Practice stand-in running means an empty tree.
		/// </summary>
		private static List<string> Ask(string request)
		{
			var lines = new List<string>();
			try
			{
				using (var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut))
				{
					pipe.Connect(500);
					var writer = new StreamWriter(pipe) { AutoFlush = true };
					var reader = new StreamReader(pipe);
					writer.WriteLine(request);
					string line;
					while (!string.IsNullOrEmpty(line = reader.ReadLine()))
						lines.Add(line);
				}
			}
			catch (TimeoutException) { }
			catch (IOException) { }
			return lines;
		}
	}

	public sealed class InvokePattern
	{
		public static readonly AutomationPattern Pattern = new AutomationPattern("InvokePatternIdentifiers.Pattern");
		private readonly AutomationElement Element;
		internal InvokePattern(AutomationElement element) { Element = element; }
		public void Invoke() => Element.Act("INVOKE");
	}

	public sealed class ValuePattern
	{
		public static readonly AutomationPattern Pattern = new AutomationPattern("ValuePatternIdentifiers.Pattern");
		public struct ValuePatternInformation
		{
			public string Value { get; internal set; }
		}
		/// <summary>
		/// The value is fixed when the pattern is made and there is no SetValue, unlike the UI
		/// Automation ValuePattern, which reads the value live and can set it.
		/// </summary>
		internal ValuePattern(AutomationElement element) { Current = new ValuePatternInformation { Value = element.Value }; }
		public ValuePatternInformation Current { get; }
	}

	public sealed class ExpandCollapsePattern
	{
		public static readonly AutomationPattern Pattern = new AutomationPattern("ExpandCollapsePatternIdentifiers.Pattern");
		private readonly AutomationElement Element;
		internal ExpandCollapsePattern(AutomationElement element) { Element = element; }
		public void Expand() => Element.Act("EXPAND");
		public void Collapse() => Element.Act("COLLAPSE");
	}

	public sealed class WindowPattern
	{
		public static readonly AutomationPattern Pattern = new AutomationPattern("WindowPatternIdentifiers.Pattern");
		private readonly AutomationElement Element;
		internal WindowPattern(AutomationElement element) { Element = element; }
		public void Close() => Element.Act("CLOSE");
	}

	public static class SelectionItemPatternIdentifiers
	{
		public static readonly AutomationPattern Pattern = new AutomationPattern("SelectionItemPatternIdentifiers.Pattern");
	}

	public sealed class SelectionItemPattern
	{
		public static readonly AutomationPattern Pattern = SelectionItemPatternIdentifiers.Pattern;
		public struct SelectionItemPatternInformation
		{
			public bool IsSelected { get; internal set; }
		}
		private readonly AutomationElement Element;
		internal SelectionItemPattern(AutomationElement element)
		{
			Element = element;
			Current = new SelectionItemPatternInformation { IsSelected = element.IsSelected };
		}
		public SelectionItemPatternInformation Current { get; }
		public void Select() => Element.Act("SELECT");
	}
}
