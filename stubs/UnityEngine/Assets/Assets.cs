// Stand-in for Unity's smaller assets and animation types (Font, Sprite, Avatar, Animator): they keep what is set and animate nothing.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, MiddleCenter, MiddleRight }

    public class Font : Object
    {
        public Font()
        {
        }

        public Font(string name)
        {
            this.name = name;
        }

        /// <summary>Font files (.ttf, .otf, .ttc) in the system's and the user's font folders.</summary>
        public static string[] GetPathsToOSFonts()
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string[] folders =
            {
                Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "/usr/share/fonts", "/usr/local/share/fonts",
                Path.Combine(home, ".fonts"), Path.Combine(home, ".local/share/fonts"), "/System/Library/Fonts", "/Library/Fonts",
            };
            var paths = new List<string>();
            foreach (string folder in folders)
            {
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                    continue;
                try
                {
                    foreach (string file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
                    {
                        string ext = Path.GetExtension(file).ToLowerInvariant();
                        if ((ext == ".ttf" || ext == ".otf" || ext == ".ttc") && !paths.Contains(file))
                            paths.Add(file);
                    }
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                }
            }
            return paths.ToArray();
        }
    }

    public sealed class Sprite : Object
    {
    }

    public class RuntimeAnimatorController : Object
    {
    }

    public sealed class Avatar : Object
    {
    }

    public static class AvatarBuilder
    {
        /// <summary>A generic (non-human) avatar named after the root object.</summary>
        public static Avatar BuildGenericAvatar(GameObject go, string rootMotionTransformName) => new Avatar { name = go.name };
    }

    public class Animator : Behaviour
    {
        public Avatar avatar { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        /// <summary>Evaluates no animation: bone transforms stay as they are.</summary>
        public void Update(float deltaTime)
        {
        }
    }
}
