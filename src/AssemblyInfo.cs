using System;
using System.Reflection;
using System.Runtime.InteropServices;

// Information about this assembly is defined by the following attributes. 

[assembly: AssemblyTitle("Chime")]
[assembly: AssemblyDescription("Chime Service")]
[assembly: AssemblyConfiguration("")]

// Make COM Visibility False By Default
[assembly: ComVisible(false)]

// The following GUID is for the ID of the typelib if this
// project is exposed to COM
[assembly: Guid("782e5b98-be7d-440f-993c-3126dc301f04")]

[assembly: AssemblyVersion("3.1.5962.0")]
[assembly: AssemblyFileVersion("3.1.5962.0")]
[assembly: CLSCompliant(true)]
