/*
 * Immutable records carry avatar data out of the core: a settings answer, a mesh model with
 * object, material, texture and bounds data, a flat PNG image held as a data URI, and a target
 * naming a user. The model and the image each expose a fixed Kind string that is serialized first,
 * as a discriminator between the two shapes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Net.Http.Headers;
using System.Runtime;

#pragma warning disable IDE0060, IDE0057, SYSLIB1045
namespace Evnevan.Core.Avatar
{
    public sealed record AvatarSettingsAnswer(bool Show, string Username, bool Available)
    {
        /// <summary>
        /// Show and Username come from the settings and availability from the caller; a null
        /// settings throws ArgumentNullException instead of building a record.
        /// </summary>
        public static AvatarSettingsAnswer Of(AvatarSettings settings, bool available) =>
            settings is not null
                ? new(settings.Show, settings.Username, available)
                : throw new ArgumentNullException(nameof(settings));
    }

    public sealed record AvatarBounds(double[] Min, double[] Max);

    public sealed record AvatarModel(
        string UserId,
        string Username,
        string DisplayName,
        string Obj,
        string Mtl,
        IReadOnlyDictionary<string, string> Textures,
        AvatarBounds Bounds)
    {
        /// <summary>
        /// Order -1 puts Kind ahead of the other properties, which default to order 0, in
        /// System.Text.Json output.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyOrder(-1)]
        public string Kind => "mesh";
    }

    public sealed record AvatarImage(
        string UserId,
        string Username,
        string DisplayName,
        string Image,
        int Width,
        int Height)
    {
        [System.Text.Json.Serialization.JsonPropertyOrder(-1)]
        public string Kind => "image";

        /// <summary>
        /// The PNG bytes are base64-encoded behind a data URI prefix; width and height are stored
        /// as passed, not read from the bytes.
        /// </summary>
        public static AvatarImage Of(
            string userId, string username, string displayName, byte[] png, int width, int height) =>
            new(userId, username, displayName,
                "data:image/png;base64," + Convert.ToBase64String(png), width, height);
    }

    public sealed record AvatarTarget(string UserId, string Username, string DisplayName);
}
