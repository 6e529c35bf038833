/*
 * Contract for managing alias dispatchers: signing all in, shutting all down, restarting one by
 * SIP URI, setting a personal note and finding an endpoint of type T by queue URI. State changes
 * arrive through AliasStateChanged.
 */
using Chime.Enums;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace QueueBot.Interfaces
{
    public interface IAliasDispatcherManager<T>
    {
        Task SignInAllAliasDispatchers();

        Task ShutdownAllAliases();

        Task RestartAlias(SipUri uri);

        Task SetPersonalNote(string noteText);

        Task Update();

        T TryGetEndpoint(SipUri queueUri);

        IEnumerable<AliasDispatcherHealth> GetErrors();

        event EventHandler<AliasStateEventArgs> AliasStateChanged;
    }
}
