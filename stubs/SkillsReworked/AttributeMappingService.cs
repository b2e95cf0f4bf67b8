// Stand-in for the skill-overhaul plugin (assembly "SkillsReworked"): only the service the plugin's
// compatibility code looks up, answering which skills the overhaul manages. It is loaded only where
// a run or a test asks for it (the example host loads the assemblies in the plugins folder beside
// its config folder).
using System.Runtime.CompilerServices;

namespace SkillsReworked.Systems.Attributes
{
    public static class AttributeMappingService
    {
        /// <summary>A skill is managed when the local player's skills accept it as valid.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsManagedSkill(Skills.SkillType skill)
        {
            Player player = Player.m_localPlayer;
            return player != null && player.GetSkills() != null && player.GetSkills().IsSkillValid(skill);
        }
    }
}
