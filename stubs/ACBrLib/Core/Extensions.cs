// Stand-in for ACBr.Net.Core's event helper.
using System;

namespace ACBr.Net.Core.Extensions
{
    public static class EventExtensions
    {
        /// <summary>Calls the handler when there is one.</summary>
        public static void Raise<T>(this EventHandler<T> handler, object sender, T e) => handler?.Invoke(sender, e);
    }
}
