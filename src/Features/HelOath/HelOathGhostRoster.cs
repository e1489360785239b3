/*
 * Keeps one random 32 hex digit token per ghost slot. Update creates tokens for slots below count
 * and clears the rest, and RemoveAt swaps the last token into the removed slot. Empty slots read
 * as "".
 */
using System;

namespace HaldorExpansion.Features.HelOath
{
    internal sealed class HelOathGhostRoster
    {
        private readonly string[] tokens;
        internal HelOathGhostRoster(int limit) { tokens = new string[limit]; }
        internal string Token(int index) { return tokens[index] ?? ""; }
        internal void RemoveAt(int index, int oldCount)
        {
            if (index < 0 || oldCount <= index || oldCount > tokens.Length) return;
            // Removing slot 1 of 3 moves the token in slot 2 into slot 1 and clears slot 2.
            int last = oldCount - 1; tokens[index] = index == last ? null : tokens[last]; tokens[last] = null;
        }
        internal void Update(int count)
        {
            for (int i = 0; i < tokens.Length; i++)
                if (i >= count) tokens[i] = null;
                else if (tokens[i] == null) tokens[i] = System.Guid.NewGuid().ToString("N");
        }
    }
}
