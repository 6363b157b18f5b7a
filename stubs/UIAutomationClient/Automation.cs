// 代役 (stand-in): Windows UI Automation (System.Windows.Automation) の代わりです。
// デスクトップの要素をメモリ上に持ち、Plugin_wlm が呼ぶメンバーと、
// 代役の棒読みちゃんとテストが Messenger のウィンドウを置くためのメンバーだけを持ちます。
using System.Collections;
using System.Collections.Generic;

namespace System.Windows.Automation
{
    public enum TreeScope
    {
        Children = 2,
        Descendants = 4
    }

    public sealed class AutomationProperty
    {
        internal readonly Func<AutomationElement, object> Read;

        internal AutomationProperty(Func<AutomationElement, object> read)
        {
            this.Read = read;
        }
    }

    public sealed class AutomationPattern
    {
    }

    public sealed class ControlType
    {
        public static readonly ControlType Text = new ControlType();
        public static readonly ControlType Window = new ControlType();
    }

    public abstract class Condition
    {
        internal abstract bool Matches(AutomationElement element);
    }

    public class PropertyCondition : Condition
    {
        private AutomationProperty property;
        private object value;

        public PropertyCondition(AutomationProperty property, object value)
        {
            this.property = property;
            this.value = value;
        }

        internal override bool Matches(AutomationElement element)
        {
            return object.Equals(this.property.Read(element), this.value);
        }
    }

    public class AndCondition : Condition
    {
        private Condition[] conditions;

        public AndCondition(params Condition[] conditions)
        {
            this.conditions = conditions;
        }

        internal override bool Matches(AutomationElement element)
        {
            return Array.TrueForAll(this.conditions, _cond => _cond.Matches(element));
        }
    }

    public class OrCondition : Condition
    {
        private Condition[] conditions;

        public OrCondition(params Condition[] conditions)
        {
            this.conditions = conditions;
        }

        internal override bool Matches(AutomationElement element)
        {
            return Array.Exists(this.conditions, _cond => _cond.Matches(element));
        }
    }

    public class AutomationElementCollection : IEnumerable
    {
        private List<AutomationElement> elements;

        internal AutomationElementCollection(List<AutomationElement> elements)
        {
            this.elements = elements;
        }

        public IEnumerator GetEnumerator()
        {
            return this.elements.GetEnumerator();
        }
    }

    /// <summary>
    /// Unlike UI Automation, where elements come only from the live desktop through a provider and
    /// have no public constructor, this stub builds them directly. Its tree is just whatever code
    /// adds to Children under one static RootElement, which holds its windows for the whole process
    /// until someone clears it.
    /// </summary>
    public class AutomationElement
    {
        public static readonly AutomationProperty ClassNameProperty = new AutomationProperty(_e => _e.className);
        public static readonly AutomationProperty ControlTypeProperty = new AutomationProperty(_e => _e.controlType);
        public static readonly AutomationProperty NameProperty = new AutomationProperty(_e => _e.name);

        /// <summary>デスクトップ。開いているウィンドウはその子です。</summary>
        public static readonly AutomationElement RootElement = new AutomationElement("", "", null, null);

        private string className;
        private string name;
        private ControlType controlType;

        /// <summary>子の要素。</summary>
        public readonly List<AutomationElement> Children = new List<AutomationElement>();

        /// <summary>ValuePattern が読む値。null なら ValuePattern を持ちません。</summary>
        public volatile string Value;

        public AutomationElement(string className, string name, ControlType controlType, string value)
        {
            this.className = className;
            this.name = name;
            this.controlType = controlType;
            this.Value = value;
        }

        public AutomationElementInformation Current
        {
            get { return new AutomationElementInformation(this.name); }
        }

        public AutomationElementCollection FindAll(TreeScope scope, Condition condition)
        {
            List<AutomationElement> _found = new List<AutomationElement>();
            this.collect(scope, condition, _found);
            return new AutomationElementCollection(_found);
        }

        public AutomationElement FindFirst(TreeScope scope, Condition condition)
        {
            foreach (AutomationElement _found in this.FindAll(scope, condition))
            {
                return _found;
            }
            return null;
        }

        private void collect(TreeScope scope, Condition condition, List<AutomationElement> found)
        {
            foreach (AutomationElement _child in this.Children)
            {
                if (condition.Matches(_child))
                {
                    found.Add(_child);
                }
                if (scope == TreeScope.Descendants)
                {
                    _child.collect(scope, condition, found);
                }
            }
        }

        public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject)
        {
            // Only ValuePattern is ever reported here, and only while Value is non-null, so
            // windows built with a null value never have one. UI Automation instead reports
            // whichever patterns the control's provider supports.
            patternObject = (pattern == ValuePattern.Pattern && this.Value != null) ? new ValuePattern(this) : null;
            return patternObject != null;
        }

        public struct AutomationElementInformation
        {
            private string name;

            internal AutomationElementInformation(string name)
            {
                this.name = name;
            }

            public string Name
            {
                get { return this.name; }
            }
        }
    }

    public class ValuePattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern();

        private AutomationElement element;

        internal ValuePattern(AutomationElement element)
        {
            this.element = element;
        }

        public ValuePatternInformation Current
        {
            get { return new ValuePatternInformation(this.element.Value); }
        }

        public struct ValuePatternInformation
        {
            private string value;

            internal ValuePatternInformation(string value)
            {
                this.value = value;
            }

            public string Value
            {
                get { return this.value; }
            }
        }
    }
}
