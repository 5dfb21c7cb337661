namespace Common.Text.SentSep
{
    using System.Collections.Generic;

    /// <summary>
    /// Tracks the groups (brackets) opened and not yet closed in the current sentence.
    /// </summary>
    public class GroupTracker
    {
        private List<KeyValuePair<char, int>> _open = new List<KeyValuePair<char, int>>();

        public GroupTracker() { }

        public GroupTracker(GroupTracker gt)
        {
            _open.AddRange(gt._open);
        }

        public void Reset()
        {
            _open.Clear();
        }

        public bool HasUnmatchedOpeningGroups
        {
            get { return _open.Count > 0; }
        }

        /// <summary>
        /// Start (in the lexer's stream) of the innermost group still open, 0 when none is.
        /// </summary>
        public int TopPosition
        {
            get { return _open.Count == 0 ? 0 : _open[_open.Count - 1].Value; }
        }

        /// <summary>
        /// Opens a group on a GroupBegin token and closes the innermost one on a GroupEnd token. True when a
        /// closing bracket finds no open group; c is then set to it.
        /// </summary>
        public bool IsMismatchedGroup(Token token, Token prevToken, ref char c)
        {
            if (token.Type == Token.TokenType.GroupBegin)
            {
                _open.Add(new KeyValuePair<char, int>(token.FirstChar, token.Start));
                return false;
            }
            if (token.Type != Token.TokenType.GroupEnd)
                return false;
            if (_open.Count == 0)
            {
                c = token.FirstChar;
                return true;
            }
            _open.RemoveAt(_open.Count - 1);
            return false;
        }
    }
}
