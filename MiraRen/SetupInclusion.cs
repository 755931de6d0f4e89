/*
 * Holds a tree of named options, each with included and enabled flags, lists a node's descendants
 * in pre-order, and converts trees to and from a line-per-node text form. Add sets each child's
 * Depth to its parent's Depth plus one at the moment it is attached. ToString and ArrayToString
 * write one line per node, and CreateFromString rebuilds the forest from that text using the tab
 * count as depth.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace MiraRen
{
    public class SetupInclusion
    {
        #region Public Properties

        public int Depth { get; private set; }
        public string Text { get; private set; }
        public bool IsEnabled { get; set; }
        public bool IsIncluded { get; set; }

        /// <summary>
        /// Items added straight to this list keep their own Depth; only Add sets it.
        /// </summary>
        public List<SetupInclusion> Children = new List<SetupInclusion>();

        #endregion

        #region Public Constructors/Methods

        public SetupInclusion(string text, bool isChecked, bool isEnabled = true)
        {
            Text = text;
            IsIncluded = isChecked;
            IsEnabled = isEnabled;
        }

        public void Add(SetupInclusion addMe)
        {
            addMe.Depth = Depth + 1;
            Children.Add(addMe);
        }
        public void Add(string text, bool isChecked, bool isEnabled = true)
        {
            Add(new SetupInclusion(text, isChecked, isEnabled));
        }

        /// <summary>
        /// Iterative pre-order walk: currStack is the path from this node to the node being
        /// visited, and indexTrail holds the child index being visited at each level.
        /// </summary>
        public List<SetupInclusion> GetDescendants()
        {
            var returnValue = new List<SetupInclusion>();

            var indexTrail = new List<int>();
            var currStack = new List<SetupInclusion>() { this };

            // For A with children B (child D) and C: B is added, then D; D is a leaf, so the last
            // index rises and D is popped; B's children are used up, so B is popped and A's index
            // becomes 1; C is added and popped, and A's index of 2 ends the walk with B, D, C.
            do
            {
                var current = currStack[currStack.Count - 1];

                if (current.Children.Count > 0) //then we need to go DEEPER!!!
                {
                    if (indexTrail.Count < currStack.Count)
                    {
                        indexTrail.Add(0);
                        returnValue.Add(current.Children[0]);
                        currStack.Add(current.Children[0]);
                    }
                    else
                    {
                        if (current.Children.Count <= indexTrail[currStack.Count - 1])
                        {
                            indexTrail.RemoveAt(indexTrail.Count - 1);
                            currStack.RemoveAt(currStack.Count - 1);

                            if (indexTrail.Count == 0)
                            {
                                break;
                            }

                            indexTrail[indexTrail.Count - 1]++;
                        }
                        else
                        {
                            returnValue.Add(current.Children[indexTrail[indexTrail.Count - 1]]);
                            currStack.Add(current.Children[indexTrail[indexTrail.Count - 1]]);
                        }
                    }
                }
                else //We need to go up!
                {
                    // For a leaf at the start indexTrail is empty, so the stack empties and an
                    // empty list is returned.
                    if (indexTrail.Count > 0)
                    {
                        indexTrail[indexTrail.Count - 1]++;
                    }
                    currStack.RemoveAt(currStack.Count - 1);
                }
            } while (currStack.Count > 0);

            return returnValue;
        }
        /// <summary>
        /// One line per node: a tab per Depth, + or - for enabled, o or x for included, then the
        /// text; a disabled, unchecked depth-1 node named Fonts gives \t-xFonts.
        /// </summary>
        string GetCurrentStringSegment()
        {
            return new string('\t', Depth)
                + (IsEnabled ? "+" : "-")
                + (IsIncluded ? "o" : "x")
                + Text;
        }
        public override string ToString()
        {
            string sReturnValue = GetCurrentStringSegment();

            var allDescendants = GetDescendants();
            for (int i = 0; i < allDescendants.Count; i++)
            {
                sReturnValue += "\n";

                sReturnValue += allDescendants[i].GetCurrentStringSegment();
            }

            return sReturnValue;
        }
        /// <summary>
        /// Lines are joined with '\n', the separator CreateFromString splits on.
        /// </summary>
        public static string ArrayToString(SetupInclusion[] array)
        {
            var sReturnValue = string.Empty;

            for (int i = 0; i < array.Length; i++)
            {
                if (i > 0)
                {
                    sReturnValue += "\n";
                }

                sReturnValue += array[i].ToString();
            }

            return sReturnValue;
        }

        #endregion

        #region Private Factory

        /// <summary>
        /// Group 1 holds the tabs, group 2 the enabled flag, group 3 the included flag, and group 4
        /// the text up to the line end.
        /// </summary>
        static Regex StringSegmentRegex = new Regex(@"^(\t*)(\+|\-)(o|x)([^\n]*)$");
        private static SetupInclusion CreateFromStringSegment(string createFromMe)
        {
            if(createFromMe == null)
            { throw new System.ArgumentNullException(nameof(createFromMe)); }

            var theResults = StringSegmentRegex.Match(createFromMe);
            if (!theResults.Success)
            {
                throw new System.ArgumentException($"String segment isn't valid", nameof(createFromMe));
            }

            // Depth comes from the tab count; Add overwrites it with the same value when the node
            // is attached to its parent.
            return new SetupInclusion(
                theResults.Groups[4].Value,
                theResults.Groups[3].Value.Equals("o"),
                theResults.Groups[2].Value.Equals("+"))
            {
                Depth = theResults.Groups[1].Value.Length,
            };
        }
        /// <summary>
        /// The stack holds the chain of nodes from the current root down, so its count is the depth
        /// a new child would get; a line of depth d pops until the count is d and then attaches
        /// under the top, or becomes a root when d is 0. For +oA, \t+oB and +xC, A is a root, B
        /// goes under A, and C pops both to become a second root; a depth above the count throws.
        /// </summary>
        public static SetupInclusion[] CreateFromString(string createFromMe)
        {
            var returnValue = new List<SetupInclusion>();

            var returnStack = new Stack<SetupInclusion>();

            void addChild(SetupInclusion child)
            {
                if (returnStack.Count > 0)
                {
                    returnStack.Peek().Add(child);
                }
                else
                {
                    returnValue.Add(child);
                }

                returnStack.Push(child);
            }

            // Empty segments are kept, so a trailing newline yields an empty line that fails the
            // pattern and throws ArgumentException.
            var stringSegments = createFromMe.Split(
                new char[] { '\n' }, System.StringSplitOptions.None);

            for (int i = 0; i < stringSegments.Length; i++)
            {
                var current = CreateFromStringSegment(stringSegments[i]);

                if (returnStack.Count == 0 && current.Depth == 0)
                {
                    addChild(current);
                }
                else if(returnStack.Count >= current.Depth)
                {
                    while(returnStack.Count > current.Depth && returnStack.Count > 0)
                    {
                        returnStack.Pop();
                    }
                    addChild(current);
                }
                else
                {
                    throw new System.ArgumentException("Invalid string representation of a SetupInclusion[] (and their descendants)");
                }
            }

            return returnValue.ToArray();
        }

        #endregion
    }
}
