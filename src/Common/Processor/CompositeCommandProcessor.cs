/*
 * Runs a list of command processors as one command: Add appends, keeping duplicates, and Exceute
 * calls each in the order added; subclasses can override Exceute and read Commands.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor
{
    public class CompositeCommandProcessor:ICommandProcessor
    {
        private List<ICommandProcessor> commands;
        protected List<ICommandProcessor> Commands { get { return commands; } }

        public CompositeCommandProcessor()
        {
            commands = new List<ICommandProcessor>();
        }

        public void Add(ICommandProcessor command)
        {
            commands.Add(command);
        }
        public virtual void Exceute()
        {
            foreach (var command in commands)
                command.Exceute();
        }
    }
}
