/*
 * Maps script tag names to condition and action types and builds instances of them from script
 * nodes by reflection. Engine() returns a registry preloaded with the built-in tags through
 * chained Condition and Action calls. Registering a tag again replaces its type. MakeCondition and
 * MakeAction look up the node's name, create the type through its parameterless constructor and
 * pass it to Bind. Bind copies each node attribute into the public settable property of the same
 * name, parsing the text into the property's type. An unregistered tag yields a placeholder object
 * and is recorded in Unknown. Per-type property maps are cached statically, so every registry
 * shares them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Collections.Concurrent;

namespace TelreLin.Engine.Scripting;

/// <summary>Maps a script node's name to the part that performs it.</summary>
public sealed class ScriptRegistry
{
    /// <summary>
    /// Conditions and actions live in separate tables, so one tag such as "counter" or "timer" can
    /// name both; lookups ignore case.
    /// </summary>
    private readonly Dictionary<string, Type> conditions = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Type> actions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A set, so each unknown tag is recorded once. The "if:" and "then:" prefixes keep a condition
    /// and an action with the same name apart.
    /// </summary>
    private readonly SortedSet<string> unknown = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Every part the engine knows. A tag in neither table binds to
    /// <see cref="UnknownCondition"/>/<see cref="UnknownAction"/>.
    /// </summary>
    public static ScriptRegistry Engine() => new ScriptRegistry()
        .Condition<CounterCondition>("counter")
        .Condition<TimerCondition>("timer")
        .Condition<PresentCondition>("present")
        .Condition<FactionPresentCondition>("factionPresent")
        .Condition<IdPresentCondition>("idPresent")
        .Condition<PhysicsPresentCondition>("physicsPresent")
        .Condition<TriggeredCondition>("triggered")
        .Condition<CharacterHealthCondition>("characterHealth")
        .Condition<InteractorIsCondition>("interactorIs")
        .Condition<CharacterCastingCondition>("characterCasting")
        .Condition<RobeInUseCondition>("robeInUse")
        .Condition<PlayerCountCondition>("playerCount")
        .Condition<PlayersHaveStatusEffectCondition>("playersHaveStatusEffect")
        .Condition<PlayerHasElementCondition>("playerHasElement")
        .Condition<DialogDoneCondition>("dialogDone")
        .Condition<DialogActiveCondition>("dialogActive")
        .Condition<DialogHintDoneCondition>("dialogHintDone")
        .Condition<BossHealthCondition>("bossHealth")
        .Condition<BossDeadCondition>("bossDead")
        .Condition<NoCutsceneActiveCondition>("noCutsceneActive")
        .Condition<HasAchievementCondition>("hasAchievement")
        .Condition<AnyPlayerHasDiedCondition>("anyPlayerHasDied")
        .Condition<HasDlcCondition>("hasDLC")
        .Condition<IsCampaignLoopedCondition>("isCampaignLooped")
        .Action<CounterAction>("counter")
        .Action<TimerAction>("timer")
        .Action<AddTimerAction>("addTimer")
        .Action<ExecuteTriggerAction>("executeTrigger")
        .Action<ClearDelayedActionsAction>("clearDelayedActions")
        .Action<EnablePoiAction>("enablePoi")
        .Action<DisablePoiAction>("disablePoi")
        .Action<SpawnAction>("spawn")
        .Action<GiveOrderAction>("giveOrder")
        .Action<AvatarMoveAction>("avatarMove")
        .Action<SetPositionAction>("setPosition")
        .Action<RemoveAction>("remove")
        .Action<PlayAnimationAction>("playAnimation")
        .Action<SpawnEffectAction>("spawnEffect")
        .Action<StartEffectAction>("startEffect")
        .Action<StopEffectAction>("stopEffect")
        .Action<SpawnItemAction>("spawnItem")
        .Action<SpawnPhysAction>("spawnPhys")
        .Action<CameraMoveAction>("cameraMove")
        .Action<CameraReleaseAction>("cameraRelease")
        .Action<CameraShakeAction>("cameraShake")
        .Action<CameraMagnifyAction>("cameraMagnify")
        .Action<FadeAction>("fade")
        .Action<CutsceneAction>("cutscene")
        .Action<EndCutsceneAction>("endCutscene")
        .Action<DisableInputAction>("disableInput")
        .Action<EnableInputAction>("enableInput")
        .Action<PlaySoundAction>("playSound")
        .Action<StopSoundAction>("stopSound")
        .Action<PlayMusicAction>("playMusic")
        .Action<StartDialogAction>("startDialog")
        .Action<TriggerCheckpointAction>("triggerCheckpoint")
        .Action<ChangeSceneAction>("changeScene")
        .Action<EnterSceneAction>("enterScene")
        .Action<KillAction>("kill")
        .Action<OverkillAction>("overkill")
        .Action<DamageAction>("damage")
        .Action<SetFactionAction>("setFaction")
        .Action<RemoveAllStatusEffectsAction>("removeAllStatusEffects")
        .Action<TeleportAction>("teleport")
        .Action<MagickAction>("magick")
        .Action<UnlockMagickAction>("unlockMagick")
        .Action<SpawnMagickAction>("spawnMagick")
        .Action<SpawnElementalAction>("spawnElemental")
        .Action<AssignItemAction>("assignItem")
        .Action<AddItemToAvatarsAction>("addItemToAvatars")
        .Action<RemoveItemFromAvatarsAction>("removeItemFromAvatars")
        .Action<SetDialogAction>("setDialog")
        .Action<StopAnimationAction>("stopAnimation")
        .Action<ResumeAnimationAction>("resumeAnimation")
        .Action<HighlightAnimAction>("highlightAnim")
        .Action<HighlightPhysAction>("highlightPhys")
        .Action<SpawnDispenserAction>("spawnDispenser")
        .Action<ActivateDispenserAction>("activateDispenser")
        .Action<SpawnAnimPropAction>("spawnAnimProp")
        .Action<SpawnCloneWizardsAction>("spawnCloneWizards")
        .Action<EnableElementAction>("enableElement")
        .Action<DisableElementAction>("disableElement")
        .Action<EnableCastTypeAction>("enableCastType")
        .Action<DisableCastTypeAction>("disableCastType")
        .Action<EnablePushAction>("enablePush")
        .Action<DisablePushAction>("disablePush")
        .Action<EnableDarkAction>("enableDark")
        .Action<DisableDarkAction>("disableDark")
        .Action<SetHintAction>("setHint")
        .Action<RemoveHintAction>("removeHint")
        .Action<SetDialogHintAction>("setDialogHint")
        .Action<RemoveDialogHintAction>("removeDialogHint")
        .Action<NothingAction>("telemetryTutorialBegin")
        .Action<NothingAction>("telemetryTutorialStep")
        .Action<NothingAction>("telemetryTutorialEnd")
        .Action<NothingAction>("telemetryTutorialSkip")
        .Action<NothingAction>("printDebug")
        .Action<DisableLightAction>("disableLight")
        .Action<EnableLightAction>("enableLight")
        .Action<CameraLockAction>("cameraLock")
        .Action<CameraBiasAction>("cameraBias")
        .Action<CameraFollowAction>("cameraFollow")
        .Action<CameraPositionAction>("cameraPosition")
        .Action<AddCameraEffectAction>("addCameraEffect")
        .Action<RemoveCameraEffectAction>("removeCameraEffect")
        .Action<FlashAction>("flash")
        .Action<StopMusicAction>("stopMusic")
        .Action<SetMusicFocusAction>("setMusicFocus")
        .Action<SetVolumeAction>("setVolume")
        .Action<DisplayTitleInLevelAction>("displayTitleInLevel")
        .Action<BossTitleAction>("bossTitle")
        .Action<HealthBarAction>("healthBar")
        .Action<ActivateHealthBarAction>("activateHealthBar")
        .Action<RemoveHealthBarAction>("removeHealthBar")
        .Action<ScrollScoreAction>("scrollScore")
        .Action<RollCreditsAction>("rollCredits")
        .Action<EndGameAction>("endGame")
        .Action<DisableUiAction>("disableUI")
        .Action<EnableUiAction>("enableUI")
        .Action<KillDialogsAction>("killDialogs")
        .Action<BeginDefaultAvatarSectionAction>("beginDefaultAvatarSection")
        .Action<EndDefaultAvatarSectionAction>("endDefaultAvatarSection")
        .Action<BeginUnequipWeaponsSectionAction>("beginUnequipWeaponsSection")
        .Action<EndUnequipWeaponsSectionAction>("endUnequipWeaponsSection")
        .Action<UnlockAchievementAction>("unlockAchievement")
        .Action<ConditionalUnlockAchievementAction>("conditionalUnlockAchievement")
        .Action<FoundSecretAreaAction>("foundSecretArea")
        .Action<FoundMooseAction>("foundMoose")
        .Action<KilledAPonyAction>("killedAPony")
        .Action<WizardControlAction>("wizardControl")
        .Action<ReleaseGripAction>("releaseGrip")
        .Action<PhysAnimationAction>("physAnimation")
        .Action<SpawnBossAction>("spawnBoss")
        .Action<SpawnGenericBossAction>("spawnGenericBoss")
        .Action<ActivateBossAction>("activateBoss")
        .Action<EndBossFightAction>("endBossFight")
        .Action<BossMessageAction>("bossMessage");

    /// <summary>Tags that bound to no part, prefixed "if:" or "then:".</summary>
    public IReadOnlyCollection<string> Unknown => unknown;

    /// <summary>Registers a condition under a tag.</summary>
    public ScriptRegistry Condition<T>(string tag) where T : ScriptCondition, new()
    {
        // The new() constraint guarantees the parameterless constructor that MakeCondition later
        // calls through Activator.
        conditions[tag] = typeof(T);
        return this;
    }

    public ScriptRegistry Action<T>(string tag) where T : ScriptAction, new()
    {
        // A tag registered again replaces the earlier type.
        actions[tag] = typeof(T);
        return this;
    }

    /// <summary>Whether the tag names a condition or an action.</summary>
    public bool Knows(string tag) => conditions.ContainsKey(tag) || actions.ContainsKey(tag);

    internal ScriptCondition MakeCondition(Content.Levels.ScriptNode node)
    {
        if (!conditions.TryGetValue(node.Name, out Type? type))
        {
            // Instead of failing, a placeholder carrying the node's original name is returned, so
            // a script with unregistered tags can still be assembled while the tag is reported
            // through Unknown.
            unknown.Add($"if:{node.Name.ToLowerInvariant()}");
            return new UnknownCondition(node.Name);
        }

        // The cast holds because Condition<T> only accepts ScriptCondition types.
        return Bind((ScriptCondition)System.Activator.CreateInstance(type)!, node);
    }

    internal ScriptAction MakeAction(Content.Levels.ScriptNode node)
    {
        if (!actions.TryGetValue(node.Name, out Type? type))
        {
            unknown.Add($"then:{node.Name.ToLowerInvariant()}");
            return new UnknownAction(node.Name);
        }

        ScriptAction action = Bind((ScriptAction)System.Activator.CreateInstance(type)!, node);
        // Actions keep a reference to their source node; conditions built above do not.
        action.Node = node;
        return action;
    }

    /// <summary>
    /// Static and concurrent because it is shared by every registry and may be filled from several
    /// threads; GetOrAdd can run PropertiesOf more than once for a type under contention, but only
    /// one result is stored.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, Dictionary<string, PropertyInfo>> Settable = new();

    /// <summary>Sets every public property a node's attribute names; attributes with no property are skipped.</summary>
    /// <exception cref="System.IO.InvalidDataException">An attribute's value does not parse.</exception>
    public static T Bind<T>(T part, Content.Levels.ScriptNode node)
    {
        // Keyed on the runtime type rather than T, so binding through a base type still sees the
        // derived class's properties.
        Dictionary<string, PropertyInfo> settable = Settable.GetOrAdd(part!.GetType(), PropertiesOf);

        foreach (Content.Levels.ScriptAttribute attribute in node.Attributes)
        {
            // Attribute names match property names ignoring case; an attribute with no property is
            // skipped without error.
            if (!settable.TryGetValue(attribute.Name, out PropertyInfo? property))
            {
                continue;
            }

            try
            {
                // A setter that throws surfaces here as a TargetInvocationException, which the
                // filter below also catches.
                property.SetValue(part, Value(property.PropertyType, attribute.Value));
            }
            catch (Exception ex) when (ex is System.FormatException or System.ArgumentException or System.OverflowException or System.IndexOutOfRangeException or TargetInvocationException)
            {
                // The inner exception's message is preferred, so a setter's own error is shown
                // rather than the reflection wrapper. For example, attribute count="abc" on a
                // counter node gives <counter count="abc"> followed by int.Parse's message. The
                // NotSupportedException from Value is not in the filter and escapes unwrapped.
                throw new System.IO.InvalidDataException(
                    $"<{node.Name} {attribute.Name}=\"{attribute.Value}\">: {(ex.InnerException ?? ex).Message}",
                    ex);
            }
        }

        return part;
    }

    private static Dictionary<string, PropertyInfo> PropertiesOf(Type type)
    {
        Dictionary<string, PropertyInfo> settable = new(StringComparer.OrdinalIgnoreCase);
        // Only public instance properties whose setter is also public are bindable.
        foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.SetMethod is { IsPublic: true }))
        {
            // A derived class's redeclaration wins over the base's.
            if (!settable.TryGetValue(property.Name, out PropertyInfo? declared)
                || property.DeclaringType!.IsSubclassOf(declared.DeclaringType!))
            {
                settable[property.Name] = property;
            }
        }

        return settable;
    }

    private static object? Value(Type type, string text)
    {
        // A nullable property is parsed as its underlying type, so an attribute always sets a
        // value and never null.
        Type underlying = Nullable.GetUnderlyingType(type) ?? type;

        if (underlying.IsEnum)
        {
            // Enum names match ignoring case.
            return System.Enum.Parse(underlying, text, ignoreCase: true);
        }

        if (underlying == typeof(string))
        {
            // Every bound string is lowercased, so code reading these properties must compare
            // against lowercase text.
            return text.ToLowerInvariant();
        }

        if (underlying == typeof(bool))
        {
            // Accepts "true" or "false" in any case.
            return bool.Parse(text);
        }

        if (underlying == typeof(int))
        {
            // The invariant culture makes parsing independent of the machine's locale, with '.' as
            // the decimal point.
            return int.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
        }

        if (underlying == typeof(float))
        {
            return float.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
        }

        // Vector text is comma-separated floats; for example "1,2.5,3" becomes Vector3(1, 2.5, 3).
        // For other types components stays null and is never read, since only the throw below
        // remains.
        float[] components = underlying == typeof(System.Numerics.Vector2)
            || underlying == typeof(System.Numerics.Vector3)
            || underlying == typeof(System.Numerics.Vector4)
                ? [.. text.Split(',').Select(p => float.Parse(p, System.Globalization.CultureInfo.InvariantCulture))]
                : null!;

        if (underlying == typeof(System.Numerics.Vector2))
        {
            return new System.Numerics.Vector2(components[0], components[1]);
        }

        if (underlying == typeof(System.Numerics.Vector3))
        {
            // Extra components are ignored. Too few, such as "1,2" for a Vector3, throw
            // IndexOutOfRangeException, which Bind turns into InvalidDataException.
            return new System.Numerics.Vector3(components[0], components[1], components[2]);
        }

        if (underlying == typeof(System.Numerics.Vector4))
        {
            return new System.Numerics.Vector4(components[0], components[1], components[2], components[3]);
        }

        // Reached only when an attribute names a property of an unsupported type; properties no
        // attribute names are never parsed.
        throw new System.NotSupportedException($"a script property of type {type.Name}");
    }
}
