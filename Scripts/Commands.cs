/*
 * Pooled commands: Obtain takes one from the pool (or makes one), Execute runs its action and, while
 * AutoRecycle is on, returns it to the pool; Recycle returns it by hand.
 */
using System;
using System.Collections.Generic;

namespace LANNOLIX.Commands
{
    public class Command
    {
        private static readonly Stack<Command> pool = new Stack<Command>();
        private Action action;

        /// <summary>
        /// On by default; a caller that keeps the command past Execute turns it off and recycles
        /// it itself.
        /// </summary>
        public bool AutoRecycle { get; set; } = true;

        public static Command Obtain(Action action)
        {
            Command command;
            lock (pool)
            {
                command = pool.Count > 0 ? pool.Pop() : new Command();
            }
            command.action = action;
            command.AutoRecycle = true;
            return command;
        }

        public void Execute()
        {
            action();
            if (AutoRecycle)
            {
                Recycle();
            }
        }

        public void Recycle()
        {
            action = null;
            lock (pool)
            {
                pool.Push(this);
            }
        }
    }

    /// <summary>
    /// A command whose action takes the object it was obtained for and the argument of Execute, so
    /// it can be handed on as an Action of that argument.
    /// </summary>
    public class ParamCommand<TSelf, TArg>
    {
        internal static readonly Stack<ParamCommand<TSelf, TArg>> pool = new Stack<ParamCommand<TSelf, TArg>>();
        internal TSelf self;
        internal Action<TSelf, TArg> action;

        public bool AutoRecycle { get; set; } = true;

        public void Execute(TArg arg)
        {
            action(self, arg);
            if (AutoRecycle)
            {
                Recycle();
            }
        }

        public void Recycle()
        {
            self = default;
            action = null;
            lock (pool)
            {
                pool.Push(this);
            }
        }
    }

    public static class ParamCommand
    {
        public static ParamCommand<TSelf, TArg> Obtain<TSelf, TArg>(TSelf self, Action<TSelf, TArg> action)
        {
            var pool = ParamCommand<TSelf, TArg>.pool;
            ParamCommand<TSelf, TArg> command;
            lock (pool)
            {
                command = pool.Count > 0 ? pool.Pop() : new ParamCommand<TSelf, TArg>();
            }
            command.self = self;
            command.action = action;
            command.AutoRecycle = true;
            return command;
        }
    }
}
