using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using TelreLin.Engine.Input;
using TelreLin.Engine.Scripting;
using TelreLin.Gameplay.Spells;

namespace TelreLin.Engine.Hud;

/// The animation clips behind `HintAnimations`: every clip is a pure function of a clock, the key letters, and pad-or-keys.
///
/// A clip is a sequence of actions, one per set flag, each lasting its own beat; a frame of a clip is a handful of pieces — filmstrip frames at offsets,
/// some carrying a key letter.
public static class HintClips
{
    /// The filmstrip's frame size in pixels
    public const int Strip = 128;

    /// The filmstrip asset's content name
    public const string Atlas = "UI/HUD/Tutorial";

    /// How far the stick travels from its centre, in pixels
    public const float StickReach = 18f;

    /// The order of the conjure elements in the letters string that `Letters` builds and `Pieces` reads
    public static readonly IReadOnlyList<Elements> LetterOrder = [Elements.Earth, Elements.Fire, Elements.Lightning, Elements.Water, Elements.Arcane];

    /// The mouse and its buttons — one filmstrip frame each
    static readonly Rectangle Mouse = new( 0, 0, Strip, Strip );
    static readonly Rectangle MouseLeft = new( Strip, 0, Strip, Strip );
    static readonly Rectangle MouseMiddle = new( 2 * Strip, 0, Strip, Strip );
    static readonly Rectangle MouseRight = new( 3 * Strip, 0, Strip, Strip );
    /// A mouse with its wheel turning — the `NavMagick` scroll
    static readonly Rectangle MouseWheel = new( 4 * Strip, 0, Strip, Strip );

    /// Keyboard keys and the gamepad's — frames start at `5 * Strip`
    static readonly Rectangle Cap = new( 5 * Strip, 0, Strip, Strip );
    static readonly Rectangle CapLit = new( 6 * Strip, 0, Strip, Strip );
    static readonly Rectangle Shift = new( 7 * Strip, 0, Strip, Strip );
    static readonly Rectangle ShiftLit = new( 8 * Strip, 0, Strip, Strip );
    static readonly Rectangle Plus = new( 9 * Strip, 0, Strip, Strip );
    static readonly Rectangle Space = new( 10 * Strip, 0, Strip, Strip );
    /// The space key lit
    static readonly Rectangle SpaceLit = new( 11 * Strip, 0, Strip, Strip );
    /// The block key, plain and lit
    static readonly Rectangle BlockKey = new( 0, Strip, Strip, Strip );
    static readonly Rectangle BlockKeyLit = new( Strip, Strip, Strip, Strip );
    static readonly Rectangle Face = new( 2 * Strip, Strip, Strip, Strip );
    static readonly Rectangle FaceA = new( 3 * Strip, Strip, Strip, Strip );
    static readonly Rectangle FaceB = new( 4 * Strip, Strip, Strip, Strip );
    static readonly Rectangle FaceX = new( 5 * Strip, Strip, Strip, Strip );
    static readonly Rectangle FaceY = new( 6 * Strip, Strip, Strip, Strip );
    static readonly Rectangle Pad = new( 7 * Strip, Strip, Strip, Strip );
    /// The pad lit
    static readonly Rectangle PadLit = new( 8 * Strip, Strip, Strip, Strip );
    static readonly Rectangle Stick = new( 9 * Strip, Strip, Strip, Strip );
    static readonly Rectangle Well = new( 10 * Strip, Strip, Strip, Strip );
    /// The pad's shoulder buttons — triggers and bumpers, plain and lit
    static readonly Rectangle LeftTrigger = new( 5 * Strip, 2 * Strip, Strip, Strip );
    static readonly Rectangle LeftTriggerLit = new( 6 * Strip, 2 * Strip, Strip, Strip );
    static readonly Rectangle LeftBumper = new( 7 * Strip, 2 * Strip, Strip, Strip );
    static readonly Rectangle RightTrigger = new( 8 * Strip, 2 * Strip, Strip, Strip );
    static readonly Rectangle RightTriggerLit = new( 9 * Strip, 2 * Strip, Strip, Strip );
    static readonly Rectangle RightBumper = new( 10 * Strip, 2 * Strip, Strip, Strip );
    /// The right bumper lit
    static readonly Rectangle RightBumperLit = new( 11 * Strip, 2 * Strip, Strip, Strip );

    /// <summary>
    /// Time tests this mask, so each single conjure flag gets the 5 s pad or 2 s key beat.
    /// `Conjure` itself is not in the mask and keeps its own arm.
    /// </summary>
    const HintAnimations Conjures = HintAnimations.ConjureWater | HintAnimations.ConjureLife | HintAnimations.ConjureShield |
        HintAnimations.ConjureCold | HintAnimations.ConjureLightning | HintAnimations.ConjureArcane | HintAnimations.ConjureEarth |
        HintAnimations.ConjureFire;

    /// One action's beat in seconds, per layout; `0` for `None`
    static float Time(HintAnimations flag, bool pad) => flag switch
    {
        HintAnimations.Interact or HintAnimations.Block => 1,
        HintAnimations.Attack => pad ? 1 : 1.5f,
        HintAnimations.Conjure => pad ? 2 : 1.5f,
        _ when (flag & Conjures) != 0 => pad ? 5 : 2,
        HintAnimations.None => 0,
        _ => 1.5f
    };

    /// One clip's loop in seconds — the sum of its actions' beats
    public static float Duration( HintAnimations clip, bool pad )
    {
        float duration = 0;
        // Bits 1 to 65536 cover the low seventeen flags, lowest first. Pieces walks the same range
        // in the same order, so its beats add up to this total. Example: Interact | Attack with
        // keys gives 1 + 1.5 = 2.5 seconds.
        for( int bit = 1; bit <= 65536; bit <<= 1 )
        {
            duration += ( clip & (HintAnimations)bit ) != 0 ? Time( (HintAnimations)bit, pad ) : 0;
        }

        return duration;
    }

    /// Appends the pieces one frame of `clip` draws at `time` (wrapped to the clip's duration). `letters` holds the conjure elements' key letters in
    /// `LetterOrder` order
    public static void Pieces( HintAnimations clip, float time, bool pad, string letters, List<ClipPiece> into )
    {
        ArgumentNullException.ThrowIfNull( letters );
        ArgumentNullException.ThrowIfNull( into );

        float duration = Duration( clip, pad );
        // The negated test also rejects a NaN duration. An empty clip has duration 0 and draws
        // nothing. A non-finite time would turn the modulo into NaN.
        if( !( duration > 0 ) || !float.IsFinite( time ) )
        {
            return;
        }

        // Worked example for Interact | Attack with keys: time 3.0 wraps to 0.5, which lands in
        // Interact's beat and draws MouseLeft. Time 1.2 passes Interact's 1 second and becomes t =
        // 0.2 in Attack.
        float t = time % duration;
        // Actions play in ascending bit order, and each one gets its own beat from Time.
        for( int bit = 1; bit <= 65536; bit <<= 1 )
        {
            HintAnimations flag = (HintAnimations)bit;
            if( ( clip & flag ) == 0 )
            {
                continue;
            }

            // From here on, `t` is relative to the start of this action's beat, which is the frame
            // the Key and Pad helpers expect.
            float beat = Time( flag, pad );
            if( t < beat )
            {
                if( pad )
                {
                    // Only the action whose beat contains `t` adds pieces, so a frame draws
                    // exactly one action.
                    PadPieces( flag, t, into );
                }
                else
                {
                    KeyPieces( flag, t, letters, into );
                }

                return;
            }

            t -= beat;
        }
    }

    /// The element's key letter in `letters` (its `LetterOrder` position); `' '` where the element is not found or `letters` is short
    static char Letter( string letters, Elements element )
    {
        // Bounding by both lengths means a short `letters` string yields a space instead of an
        // index exception.
        for( int i = 0; i < LetterOrder.Count && i < letters.Length; i++ )
        {
            if( LetterOrder[i] == element )
            {
                return letters[i];
            }
        }

        return ' ';
    }

    /// <summary>
    /// This lays out one key-layout frame. Offsets are relative to the hint's centre, and negative
    /// x sits left.
    /// </summary>
    static void KeyPieces( HintAnimations flag, float t, string letters, List<ClipPiece> into )
    {
        switch( flag )
        {
            case HintAnimations.Interact:
                into.Add( new ClipPiece( t < 0.5f ? Mouse : MouseLeft, Vector2.Zero ) );
                return;
            case HintAnimations.NavMagick:
                into.Add( new ClipPiece( MouseWheel, Vector2.Zero ) );
                return;
            case HintAnimations.Conjure:
                // Three caps sit 32 px apart, centred on the middle one.
                into.Add( new ClipPiece( Cap, new Vector2( -32, 0 ), Letter( letters, Elements.Lightning ) ) );
                into.Add( new ClipPiece( Cap, Vector2.Zero, Letter( letters, Elements.Arcane ) ) );
                into.Add( new ClipPiece( Cap, new Vector2( 32, 0 ), Letter( letters, Elements.Fire ) ) );
                return;
            case HintAnimations.CastForce:
                into.Add( new ClipPiece( t < 1 ? Mouse : MouseRight, Vector2.Zero ) );
                return;
            case HintAnimations.CastSelf:
                into.Add( new ClipPiece( t < 1 ? Mouse : MouseMiddle, Vector2.Zero ) );
                return;
            case HintAnimations.CastArea:
                // The pieces run left to right: shift, plus, then mouse. Shift lights at 0.5 s and
                // the mouse button at 1 s, so both show lit for the last half second of the 1.5 s
                // beat.
                into.Add( new ClipPiece( t < 0.5f ? Shift : ShiftLit, new Vector2( -48, 0 ) ) );
                into.Add( new ClipPiece( Plus, new Vector2( -12, 0 ) ) );
                into.Add( new ClipPiece( t < 1 ? Mouse : MouseRight, new Vector2( 32, 0 ) ) );
                return;
            case HintAnimations.Attack:
                into.Add( new ClipPiece( t < 0.5f ? Shift : ShiftLit, new Vector2( -48, 0 ) ) );
                into.Add( new ClipPiece( Plus, new Vector2( -12, 0 ) ) );
                into.Add( new ClipPiece( t < 1 ? Mouse : MouseLeft, new Vector2( 32, 0 ) ) );
                return;
            case HintAnimations.CastMagick:
                into.Add( new ClipPiece( t < 1 ? Space : SpaceLit, Vector2.Zero ) );
                return;
            case HintAnimations.Block:
                into.Add( new ClipPiece( t < 0.5f ? BlockKey : BlockKeyLit, Vector2.Zero ) );
                return;
            default: // a single conjure element: its key, lit after a third of a second past the first
                // With the 2-second key beat, the cap shows plain for 0 to 1.333 s and lit for the
                // last two thirds of a second.
                into.Add( new ClipPiece( t < 4f / 3 ? Cap : CapLit, Vector2.Zero, Letter( letters, ElementOf( flag ) ) ) );
                return;
        }
    }

    /// <summary>
    /// This lays out one pad-layout frame. Pad clips take no letters, because every piece is a
    /// fixed filmstrip frame.
    /// </summary>
    static void PadPieces( HintAnimations flag, float t, List<ClipPiece> into )
    {
        switch( flag )
        {
            case HintAnimations.Interact:
                into.Add( new ClipPiece( t < 0.5f ? Face : FaceX, Vector2.Zero ) );
                return;
            case HintAnimations.NavMagick:
                into.Add( new ClipPiece( t < 0.5f ? Pad : PadLit, Vector2.Zero ) );
                return;
            case HintAnimations.Conjure:
                into.Add( new ClipPiece( Stick, Vector2.Zero ) );
                return;
            case HintAnimations.CastForce:
                // The trigger sits 16 px above centre and the bumper 16 px below. Only the pressed
                // one switches to its lit frame.
                into.Add( new ClipPiece( t < 0.5f ? RightTrigger : RightTriggerLit, new Vector2( 0, -16 ) ) );
                into.Add( new ClipPiece( RightBumper, new Vector2( 0, 16 ) ) );
                return;
            case HintAnimations.CastArea:
                into.Add( new ClipPiece( t < 0.5f ? LeftTrigger : LeftTriggerLit, new Vector2( 0, -16 ) ) );
                into.Add( new ClipPiece( LeftBumper, new Vector2( 0, 16 ) ) );
                return;
            case HintAnimations.CastSelf:
                into.Add( new ClipPiece( t < 0.5f ? Face : FaceY, Vector2.Zero ) );
                return;
            case HintAnimations.CastMagick:
                into.Add( new ClipPiece( t < 0.5f ? Face : FaceB, Vector2.Zero ) );
                return;
            case HintAnimations.Attack:
                into.Add( new ClipPiece( t < 0.5f ? Face : FaceA, Vector2.Zero ) );
                return;
            case HintAnimations.Block:
                into.Add( new ClipPiece( t < 0.5f ? RightBumper : RightBumperLit, new Vector2( 0, 16 ) ) );
                into.Add( new ClipPiece( RightTrigger, new Vector2( 0, -16 ) ) );
                return;
            default: // a single conjure element: the well, with the stick moving towards the element
                into.Add( new ClipPiece( Well, Vector2.Zero ) );
                // A pad conjure beat lasts 5 seconds. That covers StickAt's four timed phases plus
                // one second held on the second direction.
                into.Add( new ClipPiece( Stick, StickAt( ElementOf( flag ), t ) ) );
                return;
        }
    }

    /// The two directions the stick moves in to reach an element: first one way, then swung round to the other
    static (Vector2 First, Vector2 Second) Ways( Elements element )
    {
        Vector2 up = new( 0, -1 ), down = new( 0, 1 ), left = new( -1, 0 ), right = new( 1, 0 );
        return element switch
        {
            Elements.Life => (up, left),
            Elements.Arcane => (up, right),
            Elements.Shield => (down, right),
            Elements.Earth => (down, left),
            Elements.Water => (left, up),
            Elements.Lightning => (left, down),
            Elements.Cold => (right, up),
            _ => (right, down),
        };
    }

    /// The stick's offset at frame `t`: centred for the first second, pushed out along the first direction during the second, held during the third,
    /// swung round to the second direction during the fourth, and held there after
    public static Vector2 StickAt( Elements element, float t )
    {
        (Vector2 first, Vector2 second) = Ways( element );
        // The `<= 1` arm meets the ramp at zero, and the ramp reaches full reach at t = 2. The
        // path therefore never jumps.
        return t switch
        {
            <= 1 => Vector2.Zero,
            < 2 => first * StickReach * ( t - 1 ),
            < 3 => first * StickReach,
            < 4 => StickReach * ( first * MathF.Cos( ( t - 3 ) * MathF.PI / 2 ) + second * MathF.Sin( ( t - 3 ) * MathF.PI / 2 ) ),
            _ => second * StickReach,
        };
    }

    /// <summary>
    /// Only the default arms of KeyPieces and PadPieces call this. Any flag that is not a single
    /// conjure element falls through to Fire.
    /// </summary>
    static Elements ElementOf( HintAnimations flag ) => flag switch
    {
        HintAnimations.ConjureWater => Elements.Water,
        HintAnimations.ConjureLife => Elements.Life,
        HintAnimations.ConjureShield => Elements.Shield,
        HintAnimations.ConjureCold => Elements.Cold,
        HintAnimations.ConjureLightning => Elements.Lightning,
        HintAnimations.ConjureArcane => Elements.Arcane,
        HintAnimations.ConjureEarth => Elements.Earth,
        _ => Elements.Fire,
    };

    /// The key letters bound to `LetterOrder`'s elements in `bindings`, one character each; `text` is the text source for mouse button glyphs
    public static string Letters( ControlBindings bindings, Func<string, string> text )
    {
        ArgumentNullException.ThrowIfNull( bindings );
        // Every element in LetterOrder must share its exact name with a KeyboardBindings member,
        // or Enum.Parse throws. The result has one character per element, in LetterOrder order.
        return new string( LetterOrder.Select( e => Letter( bindings[Enum.Parse<KeyboardBindings>( e.ToString() )], text ) ).ToArray() );
    }

    /// `binding`'s key as a single character — a letter or digit, the symbol of a symbol key, the text source's glyph (`#mouse_…`) for a mouse binding,
    /// a space for no key, and the first character of the key's name otherwise
    public static char Letter( ControlBinding binding, Func<string, string> text )
    {
        ArgumentNullException.ThrowIfNull( text );
        if( binding.IsMouse )
        {
            string glyph = text( binding.Mouse switch
            {
                MouseButton.Left => "#mouse_left",
                MouseButton.Middle => "#mouse_middle",
                MouseButton.Right => "#mouse_right",
                MouseButton.X1 => "#mouse_4",
                MouseButton.X2 => "#mouse_5",
                MouseButton.ScrollUp => "#mouse_scroll_up",
                _ => "#mouse_scroll_down",
            } );
            // An empty glyph from the text source becomes a space rather than an out-of-range
            // index.
            return glyph.Length > 0 ? glyph[0] : ' ';
        }

        Keys key = binding.Key;
        return key switch
        {
            >= Keys.A and <= Keys.Z => (char)( 'A' + ( key - Keys.A ) ),
            >= Keys.D0 and <= Keys.D9 => (char)( '0' + ( key - Keys.D0 ) ),
            >= Keys.NumPad0 and <= Keys.NumPad9 => (char)( '0' + ( key - Keys.NumPad0 ) ),
            Keys.Multiply => '*',
            Keys.Add => '+',
            Keys.Separator or Keys.OemComma => ',',
            Keys.Subtract or Keys.OemMinus => '-',
            Keys.Decimal or Keys.OemPeriod => '.',
            Keys.Divide or Keys.OemQuestion => '/',
            Keys.OemSemicolon => ';',
            Keys.OemPlus => '=',
            Keys.OemTilde => '`',
            Keys.OemOpenBrackets => '[',
            Keys.OemPipe or Keys.OemBackslash => '\\',
            Keys.OemCloseBrackets => ']',
            Keys.OemQuotes => '\'',
            Keys.None => ' ',
            _ => key.ToString()[0],
        };
    }
}

/// The selected magick's fading hint: its name and its recipe, crossfaded when the selection changes
public sealed class MagickHint
{
    /// The fade rate, in alpha per second
    public const float FadeSpeed = 4;

    /// The magick whose hint is up
    public MagickType Shown { get; private set; }

    /// The shown hint's alpha
    public float Alpha { get; private set; }

    /// The shown magick's recipe (`MagickBook.Sequences`), empty where it has none
    public IReadOnlyList<Elements> Recipe => MagickBook.Sequences.GetValueOrDefault( Shown ) ?? [];

    /// Moves the fade one frame
    public void Update( float dt, MagickType selected )
    {
        // A change: the current hint fades out first, and flips to `selected` only at zero
        if( selected != Shown )
        {
            // The clamp keeps Alpha at or above zero. At FadeSpeed 4 a full fade takes 0.25 s,
            // which is 15 frames at dt = 1/60.
            Alpha = MathF.Max( 0, Alpha - FadeSpeed * dt );
            if( Alpha <= 0 )
            {
                // The flip happens only once the old hint is invisible. On the next frames
                // `selected == Shown`, so the new hint fades in.
                Shown = selected;
            }
        }
        else if( Shown != MagickType.None ) // nothing selected: nothing to fade in
        {
            // The clamp caps Alpha at 1, however long the same magick stays selected.
            Alpha = MathF.Min( 1, Alpha + FadeSpeed * dt );
        }
    }

    /// The magick name's text key — `#magick_` and the `MagickType` name lower-cased
    public static string NameKey( MagickType magick ) => magick == MagickType.PerformanceEnchantment ? "#magick_performance" : "#magick_" + magick.ToString().ToLowerInvariant();
}

/// One queue element's icon: its element, and its placement, scale and colour
public readonly record struct QueueIcon( Elements Element, System.Numerics.Vector2 Offset, System.Numerics.Vector2 Scale, System.Numerics.Vector4 Colour );
