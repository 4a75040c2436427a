// Stand-in for Il2CppInterop's array wrapper: the objects a Unity search found, by index.
namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T>
    {
        private readonly T[] _items;

        internal Il2CppArrayBase(IEnumerable<T> items) => _items = items.ToArray();

        public int Length => _items.Length;
        public T this[int index] => _items[index];
    }
}
