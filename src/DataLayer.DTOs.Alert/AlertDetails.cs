/*
 * Enumerations that describe an alert: who receives it, how it is delivered, where its window sits
 * and how large it is, which buttons and logo it shows, and how the recipient answered.
 */
using System;
using Chime.Utils.Attributes;

namespace DataLayer.DTOs.Alert
{
    public enum RecipientType
    {
        IMUser,
        ChatRoom,
        Error,
        None,
        Group,
    }


    public enum DeliveryType
    {
        Unsent,
        IM,
        Enhanced,
        Email
      
    }
    public enum AlertWindowPosition
    {
        Center,
        
        [EnumMember("Upper Left")]
        UpperLeft,
        
        [EnumMember("Upper Right")]
        UpperRight,

        [EnumMember("Lower Left")]
        LowerLeft,

        [EnumMember("Lower Right")]
        LowerRight
    }
    //  enum for alert window size display
    public enum AlertWindowSize
    {
        Small,
        Medium,
        Large
    }
    
    /// <summary>
    /// Each style is its own power of two, so styles combine. For example, YesNo | ShowQueueLogo is
    /// 2 + 8 = 10, and Default (0) is the empty combination.
    /// </summary>
    [Flags]
    public enum AlertStyle
    {
        Default = 0,
        Ok = 1,
        YesNo = 2,
        Acknowledge = 4,
        ShowQueueLogo = 8,
        NoButton = 16
    }

    public enum AlertResponseOptions
    {
        OK,
        Yes,
        No,
        Viewed,
        Acknowledged
    }
}
