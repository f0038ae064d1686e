namespace QuabeRel.Services;

public sealed class HubUnauthorizedException : Exception
{
    public HubUnauthorizedException()
        : base("Rendavio no longer accepts this QuabeRel session.")
    {
    }
}

public sealed class HubVoiceSessionExpiredException : Exception
{
    public HubVoiceSessionExpiredException()
        : base("The Rendavio voice session expired.")
    {
    }
}

public sealed class HubMapUnavailableException : Exception
{
    public HubMapUnavailableException(string message)
        : base(message)
    {
    }
}
