/*
 * Contract for producing a queue's text resources by type from system variables, given as
 * ISystemVariables or a plain object, and for replacing variables in any text. It extends
 * IDisposable, so its owner must dispose it.
 */
using System;
using DataLayer.DTOs.Queue;
using Chime.Enums;
using static DataLayer.DTOs.QueueRecord;

namespace QueueBot.Interfaces
{
    public interface IQueueTextResourceTemplater : IDisposable
    {
        TextResourceValue GenerateTextResource(TextResourceTypes type, ISystemVariables sysTextVariables);
        TextResourceValue GenerateTextResource(TextResourceTypes type, object sysTextVariables);
        string SysTextVariableReplacement(string text, ISystemVariables sysTextVariables);
        bool HasTextResource(TextResourceTypes type);
        bool ExpectsResponse(TextResourceTypes type, ISystemVariables vars);
        bool HasRequiredInputs(TextResourceTypes type, ISystemVariables vars);
    }
}
