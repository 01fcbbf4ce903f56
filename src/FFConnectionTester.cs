/*
 * Declares the class FFConnectionTester with no members, so it adds no behavior of its own.
 */
using ArtOfTest.WebAii.Core;
using ArtOfTest.WebAii.Messaging.Process;
using ArtOfTest.WebAii;
using ArtOfTest.WebAii.EventsArgs;
using System.Security.Permissions;
using Microsoft.Win32;
using System.Windows.Forms;

namespace CnxTester
{
    class FFConnectionTester
    {
    }
}
