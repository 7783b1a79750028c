// Stand-in for the game's local users, profiles, achievements and HUD: not the real RoR2.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using RoR2.Achievements;
using UnityEngine;

namespace RoR2
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class RegisterAchievementAttribute : Attribute
    {
        public readonly string identifier, unlockableRewardIdentifier, prerequisiteAchievementIdentifier;
        public readonly uint lunarCoinReward;
        public readonly Type serverTrackerType;

        public RegisterAchievementAttribute(string identifier, string unlockableRewardIdentifier, string prerequisiteAchievementIdentifier,
            uint lunarCoinReward, Type serverTrackerType = null)
        {
            this.identifier = identifier;
            this.unlockableRewardIdentifier = unlockableRewardIdentifier;
            this.prerequisiteAchievementIdentifier = prerequisiteAchievementIdentifier;
            this.lunarCoinReward = lunarCoinReward;
            this.serverTrackerType = serverTrackerType;
        }
    }

    public partial class AchievementDef
    {
        public string identifier, unlockableRewardIdentifier, prerequisiteAchievementIdentifier;
        public uint lunarCoinReward;
        public Type type;
    }

    /// What one player has earned.
    public partial class UserProfile
    {
        private readonly HashSet<string> achievements = new HashSet<string>(), unlockables = new HashSet<string>();

        public bool HasAchievement(string achievementName) => achievements.Contains(achievementName);
        public void AddAchievement(string achievementName, bool isExternal) => achievements.Add(achievementName);
        public bool HasUnlockable(UnlockableDef unlockableDef) => unlockableDef && unlockables.Contains(unlockableDef.cachedName);
        public void GrantUnlockable(UnlockableDef unlockableDef) { if (unlockableDef) unlockables.Add(unlockableDef.cachedName); }
    }

    public partial class LocalUser
    {
        private CharacterBody body;
        public UserProfile userProfile = new UserProfile();
        public CameraRigController cameraRigController;
        public bool isUIFocused;
        public event Action onBodyChanged;

        /// The player's current body; the host sets it when the body spawns or goes away.
        public CharacterBody cachedBody
        {
            get => body;
            set
            {
                if (ReferenceEquals(body, value)) return;
                body = value;
                onBodyChanged?.Invoke();
            }
        }
    }

    public static partial class LocalUserManager
    {
        private static readonly List<LocalUser> users = new List<LocalUser>();
        public static readonly ReadOnlyCollection<LocalUser> readOnlyLocalUsersList = users.AsReadOnly();

        public static LocalUser AddUser(UserProfile profile = null)
        {
            var user = new LocalUser { userProfile = profile ?? new UserProfile() };
            users.Add(user);
            return user;
        }
    }

    /// Host side: installs one instance of every [RegisterAchievement] BaseAchievement for a local user.
    public static partial class AchievementManager
    {
        private static readonly Dictionary<LocalUser, List<BaseAchievement>> installed = new Dictionary<LocalUser, List<BaseAchievement>>();

        private static IEnumerable<AchievementDef> FindAchievementDefs()
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var type in types)
                {
                    var register = type.GetCustomAttribute<RegisterAchievementAttribute>(false);
                    if (register == null || type.IsAbstract || !typeof(BaseAchievement).IsAssignableFrom(type)) continue;
                    // The attribute's serverTrackerType is neither copied into the def nor used,
                    // so no server-side tracker is created. The game does create one on the server
                    // for achievements that name a tracker type.
                    yield return new AchievementDef
                    {
                        identifier = register.identifier, unlockableRewardIdentifier = register.unlockableRewardIdentifier,
                        prerequisiteAchievementIdentifier = register.prerequisiteAchievementIdentifier,
                        lunarCoinReward = register.lunarCoinReward, type = type
                    };
                }
            }
        }

        public static IReadOnlyList<BaseAchievement> Install(LocalUser user)
        {
            Uninstall(user);
            var list = new List<BaseAchievement>();
            foreach (var def in FindAchievementDefs())
            {
                var profile = user.userProfile;
                if (profile.HasAchievement(def.identifier)) continue;
                if (def.prerequisiteAchievementIdentifier != null && !profile.HasAchievement(def.prerequisiteAchievementIdentifier)) continue;
                var achievement = (BaseAchievement)Activator.CreateInstance(def.type);
                achievement.achievementDef = def;
                achievement.localUser = user;
                achievement.userProfile = profile;
                list.Add(achievement);
                achievement.OnInstall();
            }
            installed[user] = list;
            return list;
        }

        public static void Uninstall(LocalUser user)
        {
            if (!installed.TryGetValue(user, out var list)) return;
            installed.Remove(user);
            foreach (var achievement in list) achievement.OnUninstall();
        }
    }
}

namespace RoR2.Achievements
{
    /// One achievement tracked for one local user. The body requirement is checked whenever the user's body changes.
    public abstract partial class BaseAchievement
    {
        public LocalUser localUser;
        public UserProfile userProfile;
        public AchievementDef achievementDef;
        public BodyIndex requiredBodyIndex { get; private set; } = BodyIndex.None;
        public bool meetsBodyRequirement { get; private set; }
        private bool installed;

        public virtual BodyIndex LookUpRequiredBodyIndex() => BodyIndex.None;
        public virtual void OnBodyRequirementMet() { }
        public virtual void OnBodyRequirementBroken() { }

        public virtual void OnInstall()
        {
            installed = true;
            requiredBodyIndex = LookUpRequiredBodyIndex();
            if (requiredBodyIndex == BodyIndex.None) return;
            localUser.onBodyChanged += CheckBody;
            CheckBody();
        }

        public virtual void OnUninstall()
        {
            if (!installed) return;
            installed = false;
            localUser.onBodyChanged -= CheckBody;
            if (meetsBodyRequirement) { meetsBodyRequirement = false; OnBodyRequirementBroken(); }
        }

        private void CheckBody()
        {
            var body = localUser.cachedBody;
            bool meets = body && body.bodyIndex == requiredBodyIndex;
            if (meets == meetsBodyRequirement) return;
            meetsBodyRequirement = meets;
            if (meets) OnBodyRequirementMet(); else OnBodyRequirementBroken();
        }

        /// Records the achievement and its reward in the profile, once.
        public void Grant()
        {
            if (userProfile == null || achievementDef == null || userProfile.HasAchievement(achievementDef.identifier)) return;
            userProfile.AddAchievement(achievementDef.identifier, false);
            userProfile.GrantUnlockable(UnlockableCatalog.GetUnlockableDef(achievementDef.unlockableRewardIdentifier));
        }
    }
}

namespace RoR2.UI
{
    /// A player's HUD: follows targetMaster's body and announces when that body changes.
    public partial class HUD : MonoBehaviour
    {
        public static event Action<HUD> onHudTargetChangedGlobal;
        public GameObject mainContainer;
        public CharacterMaster targetMaster;
        public GameObject targetBodyObject { get; private set; }

        private void Awake()
        {
            // Makes an empty container when none is set. The game's HUD comes from its prefab with
            // the container and its UI already inside.
            if (mainContainer) return;
            mainContainer = new GameObject("MainContainer", typeof(RectTransform));
            mainContainer.transform.SetParent(transform, false);
        }

        private void Update()
        {
            GameObject body = targetMaster ? targetMaster.GetBodyObject() : null;
            if (body == targetBodyObject) return;
            targetBodyObject = body;
            onHudTargetChangedGlobal?.Invoke(this);
        }
    }
}
