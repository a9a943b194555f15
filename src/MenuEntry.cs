/*
 * Menu choice: a key, a shown label, and what Play does.
 */
using UnityEngine;

namespace TooManyEmotes
{
    public abstract class MenuEntry
    {
        public abstract string Key { get; }
        public abstract string Label { get; }
        public abstract void Play(Character character);
    }
}
