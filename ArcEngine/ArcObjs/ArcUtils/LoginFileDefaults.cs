/*
 * Writes each missing login text or data file into the login data root from a resource embedded in
 * this assembly, leaving files that already exist untouched.
 */
using System;
using System.IO;
using System.Reflection;
using ArcShared.ArcUtils;

namespace ArcEngine.ArcObjs.ArcUtils
{
    internal static class LoginFileDefaults
    {
        public static void EnsureCreated()
        {
            var assembly = Assembly.GetExecutingAssembly();
            string loginRoot = ServerDataRuntime.LoginDataRoot;
            foreach (string file in new[] { "PreLoginWelcome.txt", "PostLoginWelcome.txt", "AgwBpqWelcome.dat", "IntroLogin1.dat", "IntroLogin2.dat", "WelcomeLogin1.dat", "WelcomeLogin2.dat", "IntroRbnPlayback.dat", "WelcomeRbnPlayback.dat" })
            {
                string path = Path.Combine(loginRoot, file);
                {
                    if (!File.Exists(path))
                    {
                        // Resources are looked up as ArcEngine.DefaultLogin plus the file name; a
                        // missing resource throws and ends the loop, so later files in the list
                        // are not created.
                        using (var source = assembly.GetManifestResourceStream("ArcEngine.DefaultLogin." + file))
                        {
                            if (source == null)
                                throw new InvalidOperationException("Missing default login template: " + file);
                            // CreateNew throws if the file appeared after the Exists check, so an
                            // existing file is never overwritten.
                            using (var target = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
                                source.CopyTo(target);
                        }
                    }
                }
            }
        }
    }
}
