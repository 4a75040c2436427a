// Stand-in for BoneLib's BoneMenu, the game's mod menu: pages of named, coloured elements
// that the host's part finds by name and presses.
using UnityEngine;

namespace BoneLib.BoneMenu
{
    public class Element
    {
        protected Element(string name, Color color)
        {
            Name = name;
            Color = color;
        }

        public string Name { get; }
        public Color Color { get; }

        public virtual void Press()
        {
        }
    }

    public class FunctionElement : Element
    {
        private readonly Action _callback;

        internal FunctionElement(string name, Color color, Action callback) : base(name, color) => _callback = callback;

        public override void Press() => _callback();
    }

    public class BoolElement : Element
    {
        private readonly Action<bool> _callback;

        internal BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color)
        {
            Value = value;
            _callback = callback;
        }

        public bool Value { get; private set; }

        public override void Press()
        {
            Value = !Value;
            _callback(Value);
        }
    }

    public class Page : Element
    {
        internal Page(string name, Color color) : base(name, color)
        {
        }

        public static Page Root { get; } = new Page("Root", Color.white);

        public List<Element> Elements { get; } = new List<Element>();

        /// <summary>
        /// Ignores maxElements and createLink, which in BoneLib cap a page's elements and add a
        /// link to the page.
        /// </summary>
        public Page CreatePage(string name, Color color, int maxElements, bool createLink) => Add(new Page(name, color));

        public FunctionElement CreateFunction(string name, Color color, Action callback) =>
            Add(new FunctionElement(name, color, callback));

        public BoolElement CreateBool(string name, Color color, bool startValue, Action<bool> callback) =>
            Add(new BoolElement(name, color, startValue, callback));

        private T Add<T>(T element) where T : Element
        {
            Elements.Add(element);
            return element;
        }
    }
}
