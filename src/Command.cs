/*
 * Keeps a closed set of discovery commands as singletons, each added to a static dictionary under
 * its name as its field is initialized. FromName can then turn a received name back into the same
 * instance, and commands can be compared by reference. A request command carries the command its
 * reply must use.
 */
using System.Collections.Generic;
using JetBrains.Annotations;

namespace Evvovik.Discovery
{
    public sealed class Command
    {
        /// <summary>
        /// This must stay above the command fields. Static fields initialize in text order, and the
        /// constructor adds to this dictionary, so it would still be null otherwise.
        /// </summary>
        private static readonly Dictionary<string, Command> ByName = new Dictionary<string, Command>();

        public static readonly Command ServiceUp = new Command(nameof(ServiceUp));
        public static readonly Command ServiceDown = new Command(nameof(ServiceDown));
        public static readonly Command ServerUp = new Command(nameof(ServerUp));
        public static readonly Command ServerShutdown = new Command(nameof(ServerShutdown));
        public static readonly Command AcknowledgeServer = new Command(nameof(AcknowledgeServer));
        public static readonly Command AcknowledgeAnotherServer = new Command(nameof(AcknowledgeAnotherServer));
        /// <summary>
        /// The acknowledgements are declared first because a response declared later would still be
        /// null when passed here.
        /// </summary>
        public static readonly Command DiscoverServer = new Command(nameof(DiscoverServer), AcknowledgeServer);
        public static readonly Command DiscoverAnotherServer = new Command(nameof(DiscoverAnotherServer), AcknowledgeAnotherServer);

        private Command(string name, Command responseCommand = null)
        {
            Name = name;
            ResponseCommand = responseCommand;
            // Add throws on a duplicate name, so no two commands can share one.
            ByName.Add(name, this);
        }

        public string Name { get; }

        [CanBeNull]
        public Command ResponseCommand { get; }

        public bool IsRequestCommand => ResponseCommand != null;

        public static Command FromName(string name)
        {
            // An unknown name gives null rather than throwing, but a null name throws inside the
            // dictionary lookup.
            return ByName.GetValueOrDefault(name);
        }
    }
}
