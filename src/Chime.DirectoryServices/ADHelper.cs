/*
 * Picks the directory service: the parameterless Get reads the configured authentication type and
 * passes it on; only GraphAPI yields a new ADHelperGraph, and any other kind throws
 * NotImplementedException.
 */
using System;
using System.Security.Authentication;

using Chime.DirectoryServices.GraphApi;
using Chime.Enums;
using Chime.Settings;
using Chime.Utils;

namespace Chime.DirectoryServices
{
    public static class ADHelper
    {
        public static IDirectoryService Get()
        {
            return Get(ChimeSettings.Directory.AuthenticationType);
        }

        public static IDirectoryService Get(DirectoryServiceKind kind)
        {
            return kind == DirectoryServiceKind.GraphAPI
                ? new ADHelperGraph() : throw new NotImplementedException("This option is no longer supported" + kind);

        }
    }
}
