using System;

namespace Globbing
{
    class GlobMatcher
    {
        internal bool Match(string glob, string stringToMatch)
        {
            return Match(glob, 0, stringToMatch, 0);
        }

        private bool Match(string glob, int globIndex, string str, int strIndex)
        {
            while (true)
            {
                // An empty pattern matches only an empty string.
                if (globIndex == glob.Length)// if we have consumed entire pattern...
                {
                    // we have a match only if we hit the end of the string as well
                    return (strIndex == str.Length);
                }

                // special logic for matching at end of the string...
                if ((strIndex == str.Length) && (glob[globIndex] != '*'))
                {
                    // anything but '*' fails if there is no string left to match...
                    return false;
                }

                char currentCharInSequence = glob[globIndex];
                switch (currentCharInSequence)
                {
                    case '*': // traditional wildcard - matches anything...
                        {
                            globIndex++; // consume matching token..

                            if (globIndex >= glob.Length)
                            {
                                // we have just matched the '*', so pattern is at its end...
                                return true; // so always a match...
                            }

                            /* As we have not hit end of the glob pattern, we attempt to recursively
                             * match the remainder of the glob pattern against each tail of
                             * the string, starting at the current string index.
                             */

                            for (; ; ) // match on first success, or try next substring...
                            {
                                // Each tail is tried from the shortest skip up, including the
                                // empty tail at the very end. Patterns with many stars can
                                // backtrack heavily.
                                if (Match(glob, globIndex, str, strIndex))
                                {
                                    return true; // success - at least one match
                                }

                                if (strIndex == str.Length)
                                {
                                    return false; // no matches found
                                }

                                strIndex++; // try tail of string for match...
                            }
                        }
                    case '?': // match single char..
                        {
                            globIndex++;
                            // '?' consumes exactly one character. The check above has already
                            // ruled out an empty remainder.
                            strIndex++;
                            break;
                        }
                    case '{': // match one of comma-separated sub-globs...
                        {
                            try
                            {
                                // Only the first '}' after the brace closes the group, so groups
                                // cannot be nested. A ',' inside the group always splits it.
                                int endIndex = glob.IndexOf('}', globIndex);
                                globIndex++;
                                if (endIndex > 0)
                                {
                                    string[] subGlobs = glob.Substring(globIndex, endIndex - globIndex).Split(',');
                                    foreach (string subGlob in subGlobs)
                                    {
                                        // Each alternative is joined to the rest of the pattern,
                                        // and the result is matched as a fresh pattern from the
                                        // current string position.
                                        string newGlob = subGlob + glob.Substring(endIndex + 1);
                                        if (Match(newGlob, 0, str, strIndex))
                                        {
                                            return true; // success on at least one sub-glob
                                        }
                                    }
                                    return false; // no sub-globs matched
                                }
                                else
                                {
                                    return false;
                                }
                            }
                            catch (IndexOutOfRangeException exc)
                            {
                                return false;
                            }
                        }
                    case '[': // match one char against a set of chars or ranges, e.g. '[abf-t]'
                        {
                            try
                            {
                                globIndex++;
                                char strChar = str[strIndex];
                                char globChar = glob[globIndex];

                                while (true)// until the closing ']'
                                {
                                    if (globChar == ']')
                                    {
                                        return false; // no match
                                    }

                                    if (globChar == strChar)
                                    {
                                        break;
                                    }

                                    globIndex++;
                                    char ch = glob[globIndex];

                                    // A '-' makes a range from the previous character to the next
                                    // one, inclusive by character code. A '-' right before ']'
                                    // takes ']' as its upper bound.
                                    if (ch == '-')
                                    {
                                        globIndex++;
                                        if (globChar <= strChar && strChar <= glob[globIndex])
                                        {
                                            break;
                                        }
                                        globIndex++;
                                        ch = glob[globIndex];
                                    }

                                    globChar = ch;
                                }

                                // After a hit, the rest of the set is skipped to the next ']'. A
                                // ']' can never be a member, because it always closes the set
                                // first.
                                globIndex = glob.IndexOf(']', globIndex) + 1;
                                if (globIndex <= 0)
                                {
                                    return false; // no closing ']'
                                }
                                strIndex++;
                            }
                            catch (IndexOutOfRangeException exc)
                            {
                                return false; // pattern ended inside the set
                            }
                            break;
                        }
                    case '\\': // "..allows you to match a literal wildcard (*, ? or \) or curly braces {}..."
                        {
                            globIndex++;
                            if (globIndex < glob.Length)
                            {
                                // skip over the '\' and match the following char literally
                                if (glob[globIndex] != str[strIndex])
                                {
                                    return false;
                                }
                                globIndex++;
                                strIndex++;
                                break;
                            }
                            else
                            { // '\' at end of glob pattern - broken glob
                                return false;
                            }
                        }
                    default: // match a literal char...
                        {
                            if (glob[globIndex] != str[strIndex])
                            {
                                return false; // fail - no match
                            }
                            globIndex++; // consume pattern char..
                            strIndex++; // consume string..
                            break;
                        }
                }
            }
        }
    }
}
