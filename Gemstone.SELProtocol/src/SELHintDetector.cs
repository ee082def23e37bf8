using System.Collections.Generic;
using Gemstone.Collections.CollectionExtensions;

namespace Gemstone.SELProtocol;

/// <summary>
/// Reads a stream of characters, returning <see cref="SELProtocolHint"/>s as they apply.
/// </summary>
public class SELHintDetector
{
    #region [ Members ]

    private class TrieNode
    {
        public SELProtocolHint Marker { get; private set; }

        public void Add(string str, SELProtocolHint hint)
        {
            TrieNode node = this;
            foreach (char c in str)
                node = node.GetOrAddChild(c);

            // Only the node reached by the last character carries the hint. Adding the same string
            // twice keeps the later hint.
            node.Marker = hint;
        }

        /// <summary>
        /// Points the child back at this node, so any run of this character leaves the position
        /// unchanged. For example, "\r\n\r\nInvalid Password" still matches from the root.
        /// </summary>
        public void AddLoop(char c) =>
            Children[c] = this;

        private Dictionary<char, TrieNode> Children { get; } = [];

        public TrieNode? GetChild(char c) =>
            Children.GetValueOrDefault(c);

        private TrieNode GetOrAddChild(char c) =>
            Children.GetOrAdd(c, _ => new TrieNode());
    }

    #endregion

    #region [ Constructors ]

    /// <summary>
    /// Creates a <see cref="SELHintDetector"/>.
    /// </summary>
    public SELHintDetector()
    {
    }

    #endregion

    #region [ Properties ]

    /// <summary>
    /// Built once and shared by every detector. It is only read after construction, while each
    /// instance tracks its own position.
    /// </summary>
    private static TrieNode Trie { get; } = CreateTrie();
    private TrieNode? CurrentNode { get; set; } = Trie;

    #endregion

    #region [ Methods ]

    /// <summary>
    /// Checks if the next character in the sequence (as determined by the current and provided character) matches a hint's marker.
    /// </summary>
    public SELProtocolHint CheckForHint(char c)
    {
        // A character with no matching child starts again from the root, where it may begin a
        // marker, so text before a marker, or a marker already found, doesn't stop later ones.
        CurrentNode = CurrentNode?.GetChild(c) ?? Trie.GetChild(c) ?? Trie;
        // The hint is returned on the character that completes the marker.
        return CurrentNode?.Marker ?? SELProtocolHint.None;
    }

    // Uses a trie data structure for efficient checking of marker sequences since the detector would otherwise
    // check up to n+m characters for every character checked (n = the length of the longest marker, m = the
    // number of checked characters). The worst case scenario for a trie is that we check n characters for
    // every character checked (when every every character matches into a new marker), so this trie implementation
    // is significantly faster, especially on markers that end in a repetitive sequence (e.g., \r\n without the
    // looping).
    private static TrieNode CreateTrie()
    {
        TrieNode root = new();
        root.AddLoop('\r');
        root.AddLoop('\n');
        root.Add(SELResponse.StartFileTransfer, SELProtocolHint.FileTransfer);
        root.Add(SELResponse.PasswordPrompt, SELProtocolHint.PasswordPrompt);
        root.Add(SELResponse.InvalidPassword, SELProtocolHint.InvalidPassword);
        return root;
    }

    #endregion
}
