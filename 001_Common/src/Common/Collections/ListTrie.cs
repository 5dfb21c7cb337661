namespace Common.Collections
{
  /// <summary>
  /// The list-based trie that ArrayTrie's constructor takes. ArrayTrie is an unfinished stub that reads
  /// nothing from it, so it has no members.
  /// </summary>
  public class ListTrie
  {
  }
}
