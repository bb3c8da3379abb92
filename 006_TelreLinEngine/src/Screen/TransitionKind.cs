namespace TelreLin.Engine.Screen;

/// <summary>How a screen transition covers the picture.</summary>
public enum TransitionKind
{
    /// <summary>No transition: the picture shows as it is.</summary>
    None,

    /// <summary>A fade to and from black, whatever colour was asked.</summary>
    CrossFade,

    /// <summary>A fade to and from the transition's colour.</summary>
    Fade,

    /// <summary>The picture's alpha faded over the transition's colour: the scripts' fades.</summary>
    Alpha,

    /// <summary>The scripts' blurring transition; covers the picture like the other fades.</summary>
    Blur,
}
