using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;

[assembly: ComVisible(false)] //Will set all the types in the App DLL to not visible
[assembly: InternalsVisibleTo("SpiroConnectPcSoftware.Test")]
