// Stand-in for Steamworks.NET and the Steam client and servers behind it: users' avatars, downloaded
// on the first request and announced at the next SteamAPI.RunCallbacks.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;
        public static explicit operator CSteamID(ulong id) => new CSteamID { m_SteamID = id };
    }

    public struct AvatarImageLoaded_t
    {
        public CSteamID m_steamID;
        public int m_iImage;
        public int m_iWide;
        public int m_iTall;
    }

    public class Callback<T>
    {
        internal static readonly List<Action<T>> handlers = new List<Action<T>>();
        Action<T> func;

        public static Callback<T> Create(Action<T> func)
        {
            handlers.Add(func);
            return new Callback<T> { func = func };
        }

        public void Dispose() => handlers.Remove(func);
    }

    public static class SteamAPI
    {
        // Hands every finished avatar download to the registered handlers.
        public static void RunCallbacks()
        {
            // Every avatar requested since the last run finishes at this one, in request order; a
            // real Steam download takes network time and may finish at any later RunCallbacks.
            ulong[] done = SteamFriends.downloading.ToArray();
            SteamFriends.downloading.Clear();
            foreach (ulong id in done)
            {
                (int width, int height, byte[] rgba) avatar = SteamFriends.avatars[id];
                SteamUtils.images.Add(avatar);
                SteamFriends.handles[id] = SteamUtils.images.Count;
                var loaded = new AvatarImageLoaded_t { m_steamID = (CSteamID)id, m_iImage = SteamUtils.images.Count, m_iWide = avatar.width, m_iTall = avatar.height };
                foreach (Action<AvatarImageLoaded_t> handler in Callback<AvatarImageLoaded_t>.handlers.ToArray()) handler(loaded);
            }
        }

        // Closes the client: its handlers, downloads and known avatars are gone.
        public static void Shutdown()
        {
            Callback<AvatarImageLoaded_t>.handlers.Clear();
            SteamFriends.avatars.Clear();
            SteamFriends.handles.Clear();
            SteamFriends.downloading.Clear();
            SteamUtils.images.Clear();
        }
    }

    public static class SteamFriends
    {
        internal static readonly Dictionary<ulong, (int, int, byte[])> avatars = new Dictionary<ulong, (int, int, byte[])>();
        internal static readonly Dictionary<ulong, int> handles = new Dictionary<ulong, int>();
        internal static readonly List<ulong> downloading = new List<ulong>();

        // The image handle, 0 for a user with no avatar, or -1 while it downloads.
        public static int GetLargeFriendAvatar(CSteamID steamIDFriend)
        {
            ulong id = steamIDFriend.m_SteamID;
            if (!avatars.ContainsKey(id)) return 0;
            if (handles.TryGetValue(id, out int handle)) return handle;
            if (!downloading.Contains(id)) downloading.Add(id);
            return -1;
        }

        // Not Steamworks: gives a user's avatar, width by height RGBA pixels, as Steam's servers hold it.
        public static void SetLargeFriendAvatar(CSteamID steamIDFriend, int width, int height, byte[] rgba) =>
            avatars[steamIDFriend.m_SteamID] = (width, height, rgba);
    }

    public static class SteamUtils
    {
        internal static readonly List<(int width, int height, byte[] rgba)> images = new List<(int, int, byte[])>();

        public static bool GetImageSize(int iImage, out uint pnWidth, out uint pnHeight)
        {
            bool known = Known(iImage);
            (pnWidth, pnHeight) = known ? ((uint)images[iImage - 1].width, (uint)images[iImage - 1].height) : (0u, 0u);
            return known;
        }

        public static bool GetImageRGBA(int iImage, byte[] pubDest, int nDestBufferSize)
        {
            if (!Known(iImage) || nDestBufferSize < images[iImage - 1].rgba.Length) return false;
            images[iImage - 1].rgba.CopyTo(pubDest, 0);
            return true;
        }

        static bool Known(int iImage) => iImage > 0 && iImage <= images.Count;
    }
}
