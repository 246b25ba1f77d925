using MoonSharp.Interpreter;
using NoQuarter.Model;

namespace NoQuarter.Scripting
{
    /// <summary>One probe hit: its normal, how deep, and whether the thing struck is friend, foe,
    /// or the probing body's own.</summary>
    public sealed class ContactLua
    {
        readonly Contact contact;

        /// <summary>
        /// Public, so it is created per hit; unlike status and entity handles, nothing is cached.
        /// </summary>
        public ContactLua(Contact contact) { this.contact = contact; }

        /// <summary>
        /// These members only read the contact; a script cannot change a hit.
        /// </summary>
        public float nx => contact.Normal.x;
        public float ny => contact.Normal.y;
        public float depth => contact.Depth;
        public bool isFoe => contact.IsFoe;
        public bool isFriend => contact.IsFriend;
        public bool isOwn => contact.IsOwn;
    }
}
