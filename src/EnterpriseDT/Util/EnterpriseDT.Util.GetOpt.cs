using System;
using System.Text;
using System.Collections;

namespace EnterpriseDT.Util
{
    /// <summary>
    /// Class to represent short-format command-line options both augmenting the Java-type Getopt.
    /// </summary>
    /// <version version="$Revision$"/>
    public class ShortOpt
    {
        /// <summary>
        /// The Option letter being represented (A..Z)
        /// </summary>
        public char Letter
        {
            // Letter holds any character taken from the option string or the arguments, not only A
            // to Z.
            get { return letter; }
        }

        /// <summary>
        /// True if this option was not recognised
        /// </summary>
        public bool Unknown
        {
            get { return unknown; }
            set { unknown = value; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="letter">Option letter in </param>
        /// <param name="maybeArgument"></param>
        /// <param name="requiresArgument"></param>
        public ShortOpt(char letter, bool maybeArgument, bool requiresArgument)
        {
            this.letter = letter;
            this.maybeArgument = maybeArgument;
            this.requiresArgument = requiresArgument;
        }

        /// <summary>
        /// True is an option maybe follow this parsed option.
        /// </summary>
        public bool MaybeArgument
        {
            get { return maybeArgument; }
        }

        /// <summary>
        /// True is an option will follow this parsed option.
        /// </summary>
        public bool RequiresArgument
        {
            get { return requiresArgument; }
        }

        char letter;
        bool maybeArgument, requiresArgument;
        /// <summary>
        /// Set only for letters found in a grouped flag argument that are missing from the option
        /// specification.
        /// </summary>
        bool unknown = false;
    }

    /// <summary>
    /// Class to represent short-format command-line options in the Java C++ style.
    /// </summary>
    /// <version version="$Revision$"/>
    public class GetOpt
    {
        /// <summary>
        /// Option argument.
        /// </summary>
        public string OptArg
        {
            get { return optArg; }
        }

        /// <summary>
        /// Program being parsed
        /// </summary>
        public string Program
        {
            get { return program; }
        }

        /// <summary>
        /// Options string being parsed
        /// </summary>
        public string Options
        {
            get { return options; }
        }

        /// <summary>
        /// Error message, if any.
        /// </summary>
        public string ErrorMessages
        {
            get { return errorMessages.ToString(); }
        }

        /// <summary>
        /// Set this to false to avoid this class writing parsing errors to stderr.
        /// </summary>
        public bool Opterr
        {
            set { optErr = value; }
        }

        /// <summary>
        /// Constructor for the GetOpt class.
        /// </summary>
        /// <param name="program">Argv[0] from command-line</param>
        /// <param name="args">Argv array from command-line, containing parameters in all/any forms</param>
        /// <param name="options">Options format supplied in Java form, e.g. "abc::d"</param>
        public GetOpt(string program, string[] args, string options) :
            this(program, args, 0, options, '-') { }

        /// <summary>
        /// Constructor for the GetOpt class.
        /// </summary>
        /// <param name="program">Argv[0] from command-line</param>
        /// <param name="args">Argv array from command-line, containing parameters in all/any forms</param>
        /// <param name="firstarg">First element in the command-line to regard as an option</param>
        /// <param name="options">Options format supplied in Java form, e.g. "abc::d"</param>
        public GetOpt(string program, string[] args, int firstarg, string options) :
            this(program, args, firstarg, options, '-') { }

        /// <summary>
        /// Constructor for the GetOpt class.
        /// </summary>
        /// <param name="program">Argv[0] from command-line</param>
        /// <param name="args">Argv array from command-line, containing parameters in all forms</param>
        /// <param name="firstarg">First element in the command-line to regard as an option</param>
        /// <param name="options">Options format supplied in Java form, e.g. "abc::d"</param>
        /// <param name="optionMarker">Char used to characterise options (usually '-' or '/')</param>
        public GetOpt(string program, string[] args, int firstarg, string options, char optionMarker)
        {
            initErrors();

            this.program = program;
            this.options = options;
            this.optionMarker = optionMarker;

            SplitOptions(options);

            if (firstarg == 0)
            {
                // The caller's array is kept by reference, not copied.
                this.args = args;
            }
            else
            {
                // An out-of-range firstarg, negative or past the end, leaves no arguments, so the
                // first Getopt call returns -1.
                if (firstarg > 0 && firstarg < args.Length)
                {
                    string[] r = new string[args.Length - firstarg];
                    for (int i = 0; i < args.Length - firstarg; i++)
                    {
                        r[i] = args[firstarg + i];
                    }
                    this.args = r;
                }
                else
                {
                    this.args = new string[0];
                }
            }
        }

        private void initErrors()
        {
            env = new Hashtable();
            parsedShortOptions = new ArrayList();
            errorMessages = new StringBuilder();
        }

        private void SplitOptions(string optionsString)
        {
            int i = 0;
            while (i < optionsString.Length)
            {
                bool maybeArgument = false;
                bool requiresArgument = false;

                // Each letter may be followed by ":" (argument required) or "::" (argument
                // optional). For example, "ab:c::" gives a as a plain flag, b as requiring a value
                // and c as taking an optional one.
                char option = optionsString[i++];

                if (i < optionsString.Length && optionsString[i] == ':')
                {
                    maybeArgument = true;
                    requiresArgument = true;
                    i++;

                    if (i < optionsString.Length && optionsString[i] == ':')
                    {
                        requiresArgument = false;
                        i++;
                    }
                }
                // A repeated letter replaces the earlier definition.
                env[option.ToString()] = new ShortOpt(option, maybeArgument, requiresArgument);
            }
        }

        /// <summary>
        /// Returns the next option character as an int, as the Java
        /// version, and writes the option argument to OptArg
        /// for use by the caller.
        /// </summary>
        /// <returns>-1 at end of options</returns>
        public int Getopt()
        {
            /* Make sure several short options combined, a.k.a flags, are spat out consecutively. */
            {
                // Letters queued from a grouped argument such as "-abc" are returned one per call
                // before the next argument is read. The first letter was already returned by the
                // call that did the splitting.
                if (parsedShortOptions.Count > 0)
                {
                    ShortOpt option = (ShortOpt)parsedShortOptions[0];
                    parsedShortOptions.RemoveAt(0);

                    if (option.Unknown)
                    {
                        Warn("Unknown option '" + option.Letter + "'.");
                        return (int)'?';
                    }

                    // A queued letter cannot take a value, so a required argument is always
                    // reported as missing.
                    if (option.RequiresArgument)
                    {
                        Warn("Argument required for option '" + option.Letter + "' but not found.");
                        return (int)'?';
                    }

                    return option.Letter;
                }
            }

            /* Exhausted all options? */
            if (argc >= args.Length)
            {
                return -1;
            }

            /* Prepare for the next round. */
            optArg = null;

            string arg = args[argc++];
            bool isLastArgument = (argc == args.Length);
            // Anything not starting with the marker, including a bare "-" or a non-option operand,
            // is reported as invalid syntax rather than stopping the parse.
            if (arg.Length > 1 && arg[0] == optionMarker)
            {
                char option = arg[1];
                ShortOpt opt = null;
                if ((opt = (ShortOpt)env[option.ToString()]) != null)
                {
                    if (arg.Length > 2)
                    {
                        // For an option that takes a value, the rest of the argument is its value,
                        // as in "-ofile". For any other option, each remaining character is queued
                        // as a separate flag.
                        if (opt.MaybeArgument)
                        {
                            optArg = arg.Substring(2);
                        }
                        else
                        {
                            for (int i = 2; i < arg.Length; i++)
                            {
                                char ch = arg[i];
                                ShortOpt newOpt = (ShortOpt)env[ch.ToString()];
                                if (newOpt != null)
                                {
                                    parsedShortOptions.Add(newOpt);
                                }
                                else
                                {
                                    newOpt = new ShortOpt(ch, false, false);
                                    newOpt.Unknown = true;
                                    parsedShortOptions.Add(newOpt);
                                }
                            }
                        }
                    }
                    else
                    {
                        // A required value is taken from the next argument and consumed there. An
                        // optional value is taken only from the same argument.
                        if (opt.MaybeArgument && opt.RequiresArgument)
                        {
                            if (isLastArgument)
                            {
                                Warn("Argument required for option '" + option + "' but not found.");
                                return (int)'?';
                            }
                            else
                            {
                                optArg = args[argc++];
                            }
                        }
                    }
                }
                else
                {
                    // This message goes straight to stderr and is not added to ErrorMessages,
                    // unlike the output from Warn.
                    if (optErr)
                    {
                        Warn("Unknown option '" + option + "'.");
                    }
                    return (int)'?';
                }

                return option;
            }
            else
            {
                Warn("Invalid syntax '" + arg + "'.");
                return (int)'?';
            }
        }

        private void Warn(string warning)
        {
            if (optErr)
            {
                System.Console.Error.WriteLine(warning);
            }
            // Messages are appended with no separator between them.
            errorMessages.Append(warning);
        }

        private char optionMarker;

        private string program;
        private string[] args;
        private string options;
        private Hashtable env;
        private ArrayList parsedShortOptions;
        private int argc;
        private string optArg;
        private bool optErr = true;
        private StringBuilder errorMessages;
    }
}
