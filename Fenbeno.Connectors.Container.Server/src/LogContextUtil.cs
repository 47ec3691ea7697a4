/*
 * Keeps the session's log context as an immutable Map in the call context under a private key, and
 * next to it a frozen copy with every value turned to text under the log-headers key.
 * InitLogContext stores the first map. The state and statistics setters go through Update, so they
 * do nothing until InitLogContext has run, or after Cleanup. Each Set rewrites both slots
 * together, so the text copy always matches the map it came from.
 */
using System;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using Fenbeno.Connectors.Base.Logging;
using LanguageExt;

namespace Fenbeno.Connectors.Container.Server
{
    /// <summary>
    /// The log context of the session served on this thread (provider, versions, actionId, actionStatus...), kept in
    /// the call context; its values as text are the "@logHeaders" entry that a connector's domain is handed.
    /// </summary>
    public static class LogContextUtil
    {
        private const string logContextKey = "@logContext";

        public static void InitLogContext(Map<string, object> logContext)
        {
            Set(logContext);
        }

        public static void SetInProcess() => SetState(ActionState.InProgress);

        public static void SetFailed() => SetState(ActionState.Failed);

        public static void SetSucceded() => SetState(ActionState.Succeeded);

        public static void SetStatistics(Statistics stats)
        {
            // Both statistics keys change in one Update, so the text headers get both of them in a
            // single Set.
            Update(context => context.AddOrUpdate(LoggerExtensionMethods.TotalSize, stats.TotalSizeMb)
                .AddOrUpdate(LoggerExtensionMethods.NumberOfChunks, stats.ChunkNumber));
        }

        public static void Cleanup()
        {
            CallContext.FreeNamedDataSlot(logContextKey);
            CallContext.FreeNamedDataSlot(LoggerExtensionMethods.ParamLogHeaders);
        }

        private static void SetState(ActionState state)
        {
            Update(context => context.AddOrUpdate(LoggerExtensionMethods.ActionStatus, state.ToString()));
        }

        private static void Update(Func<Map<string, object>, Map<string, object>> change)
        {
            // The type pattern also fails on null, so with no stored map the change is dropped and
            // no context is created.
            if (CallContext.GetData(logContextKey) is Map<string, object> context)
            {
                Set(change(context));
            }
        }

        private static void Set(Map<string, object> logContext)
        {
            CallContext.SetData(logContextKey, logContext);
            // A null value stays null in the text copy because of ?.ToString(), instead of
            // throwing.
            CallContext.SetData(LoggerExtensionMethods.ParamLogHeaders,
                Map.Freeze(logContext.ToDictionary(pair => pair.Key, pair => pair.Value?.ToString())));
        }
    }
}
