/*
 * Wraps UI Automation control patterns as extension methods on AutomationElement, so callers can
 * click, read values, select items, close windows and check minimization without handling pattern
 * objects. Each method asks the element for one pattern and acts through it. Click, GetText,
 * Select and CloseWindow throw when the pattern is missing, whereas SelectComboboxItem reports
 * each missing step as false. WaitTillExists polls a caller-supplied lookup until it yields an
 * element or time runs out, and PrintDecendantInfo walks the automation tree recursively to log
 * it.
 */
using System;
using System.Threading;
using System.ComponentModel;

using System.Windows.Automation;
using MiraRen;
using System.Text;

namespace BraraTix.BestPracticeInterface
{
    public static class AutomationElementExtension
    {
        #region Constants
        /// <summary>
        /// Compared with the showCmd field that GetWindowPlacement fills in.
        /// </summary>
        private const int SW_SHOWMINIMIZED = 2;

        #endregion

        /// <summary>
        /// GetCurrentPattern throws InvalidOperationException when the element has no Invoke
        /// pattern, so this only suits elements known to be invokable.
        /// </summary>
        public static void Click(this AutomationElement clickable)
        {
            InvokePattern ip = (InvokePattern)clickable.GetCurrentPattern(InvokePattern.Pattern);
            ip.Invoke();
        }

        /// <summary>
        /// Reads through the Value pattern, so it serves edit-style controls; an element without
        /// that pattern makes GetCurrentPattern throw.
        /// </summary>
        public static string GetText(this AutomationElement e)
        {
            var vp = (ValuePattern)e.GetCurrentPattern(ValuePattern.Pattern);
            return vp.Current.Value;
        }

        /// <summary>
        /// Finds the list only as a direct child of the combo box, and the item only by exact Name
        /// among that list's direct children.
        /// </summary>
        public static bool SelectComboboxItem(this AutomationElement comboBox, string item)
        {
            if (comboBox == null) return false;
            var comboBoxList = comboBox.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.List));
            if (comboBoxList == null) return false;
            var targetItem = comboBoxList.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.NameProperty, item));
            if (targetItem == null) return false;
            if (targetItem.TryGetCurrentPattern(SelectionItemPatternIdentifiers.Pattern, out var patternObj))
            {
                var selectionItemPattern = patternObj as SelectionItemPattern;
                selectionItemPattern.Select();
                return true;
            }
            return false;
        }


        public static void Select(this AutomationElement element)
        {
            if (element == null) throw new ArgumentNullException(nameof(element), "Select's element arg was null");
            var hasPattern = element.TryGetCurrentPattern(SelectionItemPatternIdentifiers.Pattern, out var pattern);
            if (!hasPattern) throw new ElementNotAvailableException("Select's SelectionItem Pattern was not available");
            var selectionItemPattern = (SelectionItemPattern)pattern;
            // Returns early so an item that is already selected is not selected again.
            if (selectionItemPattern.Current.IsSelected) return;
            selectionItemPattern.Select();
        }

        public static bool IsMinimized(this AutomationElement windowElement)
        {
            var windowHandle = new IntPtr(windowElement.Current.NativeWindowHandle);

            var place = Win32.WINDOW_PLACEMENT.CreateSized();
            if (!Win32.GetWindowPlacement(windowHandle, ref place)) throw new Win32Exception();
            return place.showCmd == SW_SHOWMINIMIZED;
        }

        public static void CloseWindow(this AutomationElement windowElement)
        {
            if (windowElement == null) throw new ArgumentNullException(nameof(windowElement), "CloseWindow's windowElement arg was null");
            if (windowElement.TryGetCurrentPattern(WindowPattern.Pattern, out object tmp))
            {
                var wp = (WindowPattern)tmp;
                wp.Close();
            }
            else
            {
                throw new InvalidOperationException("WindowPattern is not supported by this element.");
            }
        }


        /// <summary>
        /// Calls action once before any wait, and checks the timeout only after a miss and before
        /// sleeping. With the defaults, action runs at 0, 250, … 5250 ms, which is 22 attempts, and
        /// null comes back only after the 5250 ms miss.
        /// </summary>
        public static AutomationElement WaitTillExists(Func<AutomationElement> action, int timeoutMilliSeconds = 5000, int increment = 250)
        {
            int totalMS = 0;
            while (true)
            {
                var result = action.Invoke();
                if (result != null) return result;
                if (totalMS > timeoutMilliSeconds) return null;
                Thread.Sleep(increment);
                totalMS += increment;
            }
        }

        /// <summary>
        /// Depth-first: each child is logged before its own subtree, with one leading space per
        /// level, so top-level children get no indent and grandchildren get one space.
        /// </summary>
        public static void PrintDecendantInfo(this AutomationElement parentElement, Action<string> log, int indentCount = 0)
        {
            var children = parentElement.FindAll(TreeScope.Children, Condition.TrueCondition);
            var indentBuilder = new StringBuilder();
            for (int i = 0; i < indentCount; i++)
                indentBuilder.Append(" ");
            indentCount++;
            foreach (AutomationElement child in children)
            {
                var name = child.Current.Name;
                var type = child.Current.LocalizedControlType;
                var id = child.Current.AutomationId;
                var enabled = child.Current.IsEnabled;
                log.Invoke($"{indentBuilder}Name: '{name}', Localized Type: '{type}' id:'{id}' enabled:'{enabled}'");
                PrintDecendantInfo(child, log, indentCount);
            }
        }
    }
}
