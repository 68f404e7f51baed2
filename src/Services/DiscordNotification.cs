/*
 * Immutable record holding one notification's title, body, icon URL and timestamp.
 */
using System;

namespace BlendIsland.Services;

public sealed record DiscordNotification(string Title, string Body, string IconUrl, DateTime Time);
