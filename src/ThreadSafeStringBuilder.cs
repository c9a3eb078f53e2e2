/*
 * Wraps a StringBuilder so that reading the length, appending, reading the text and clearing all
 * take the same private lock, and no call sees another half done. Each call locks on its own, so a
 * ToString followed by a Clear is two steps; text appended between them is lost unless the caller
 * holds its own lock around both.
 */
using System.Text;

namespace RenvaLio
{
    /// <summary>
    /// A StringBuilder that may be used from several threads at once
    /// </summary>
    internal class ThreadSafeStringBuilder
    {
        private readonly StringBuilder _builder = new StringBuilder();
        private readonly object _lock = new object();

        public int Length
        {
            get
            {
                lock (_lock)
                    return _builder.Length;
            }
        }

        public void Append(string value)
        {
            lock (_lock)
                _builder.Append(value);
        }

        public override string ToString()
        {
            lock (_lock)
                return _builder.ToString();
        }

        public void Clear()
        {
            lock (_lock)
                _builder.Clear();
        }
    }
}
