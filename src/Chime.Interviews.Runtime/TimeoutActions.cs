using System;

namespace Chime.Interviews.Runtime
{
    public interface IInterviewResult
    {
        /// <summary>
        /// Indicates if the Interview is complete
        /// </summary>
        bool IsTerminal { get; }

        /// <summary>
        /// Displayed when required to do an interview as the default title of the ask card
        /// (may be overriden with Interview.Title or interview node DefaultTitle)
        /// </summary>
        string Title { get; set; }

        /// <summary>
        /// If true, then the result only fired because of a timeout or default, not 
        /// because the use clicked something
        /// </summary>
        bool WasAutomatic { get; set; }
    }


    /// <summary>
    /// Action to perform after a node timeout elapses
    /// </summary>
    public enum InterviewTimeoutAction
    {
        /// <summary>
        /// Zero is the default of an unset field, so such a field reads as None.
        /// </summary>
        None = 0,

        /// <summary>
        /// Reprompt the user by rendering the node card again
        /// </summary>
        RepeatCard = 1,

        /// <summary>
        /// Complete the node as if the user picks the default choice
        /// </summary>
        PickDefault = 2,

        /// <summary>
        /// Similar to default, but also exits interview chat loop without resuming
        /// </summary>
        DeflectChat = 3,

        /// <summary>
        /// Drop the user out of interview chat and to the front of an agent
        /// </summary>
        ConnectToAgent = 4,

        /// <summary>
        /// Silently drop the user out of chat
        /// </summary>
        DropChat = 5,
        /// <summary>
        /// Each alias shares its value with the name it points to. Both spellings parse to the same
        /// value and compare equal, but ToString of such a value may return either name.
        /// </summary>
        Nothing = None, Repeat = RepeatCard, Deflect = DeflectChat, RouteToAgent = ConnectToAgent, Drop = DropChat
    }
}
