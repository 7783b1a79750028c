/*
 * Builds the survivor's display text and passes each string to Language.Add, under keys made from
 * one shared prefix. Many descriptions format numbers read from skill state classes,
 * DALVEVIKStaticValues and DALVEVIKTransformation. Those members are read when this method runs,
 * so the text follows changes to them. Other figures are typed into the strings and must be kept
 * in step by hand. The two mastery entries get their keys from the Modules.Tokens achievement
 * helpers instead of the prefix.
 */
using ObbeZo.Modules;
using ObbeZo.Survivors.DALVEVIK.Components;
using ObbeZo.Survivors.DALVEVIK.SkillStates;
using System;

namespace ObbeZo.Survivors.DALVEVIK
{
    public static class DALVEVIKTokens
    {
        /// <summary>
        /// Calling both Init and AddDALVEVIKTokens would add every key a second time.
        /// </summary>
        public static void Init()
        {
            AddDALVEVIKTokens();
        }

        public static void AddDALVEVIKTokens()
        {
            // Every key below is this prefix plus a suffix, e.g. "ZENMEVIK_DALVEVIK_NAME". The
            // achievement keys at the end spell the prefix out in full, so changing it here does
            // not move them.
            string prefix = "ZENMEVIK_DALVEVIK_";

            // Each pair of Environment.NewLine values ends a line and leaves a blank one, so the
            // intro and every "< ! >" tip become separate paragraphs.
            string desc = "DALVEVIK is a skilled fighter who makes use of a wide arsenal of weaponry to take down his foes.<color=#CCD3E0>" + Environment.NewLine + Environment.NewLine +
                "< ! > Chain two sweeping spear cuts into an overhead slam that hits nearby enemies." + Environment.NewLine + Environment.NewLine +
                "< ! > Hurl the spinning spear at enemies beyond melee range." + Environment.NewLine + Environment.NewLine +
                "< ! > Roll has a lingering armor buff that helps to use it aggressively." + Environment.NewLine + Environment.NewLine +
                "< ! > Deal damage to trigger Ignition and fight unarmed. Double-tap Jump to toggle flight." + Environment.NewLine + Environment.NewLine
                ;
            string outroFlavor = "..and so he left, searching for a new identity.";
            string outroFailure = "..and so he vanished, forever a blank slate.";

            Language.Add(prefix + "NAME", "DALVEVIK");
            Language.Add(prefix + "DESCRIPTION", desc);
            Language.Add(prefix + "SUBTITLE", "The Chosen One");
            Language.Add(prefix + "LORE", "sample lore");
            Language.Add(prefix + "OUTRO_FLAVOR", outroFlavor);
            Language.Add(prefix + "OUTRO_FAILURE", outroFailure);

            Language.Add(prefix + "DEFAULT_SKIN_NAME", "Default");
            Language.Add(prefix + "SUIT_SKIN_NAME", "Suit and Tie");
            Language.Add(prefix + "MASTERY_SKIN_NAME", "Alternate");

            Language.Add(prefix + "PASSIVE_NAME", "Ignition");
            // Values are formatted with the current culture. {0:N0} turns 1000 into "1,000" under
            // English settings. {1:P0} and {2:P0} multiply a fraction by 100, so a rank-one bonus
            // of 0.05 reads "5%".
            Language.Add(prefix + "PASSIVE_DESCRIPTION", string.Format(
                "Deal <style=cIsDamage>{0:N0} damage</style> to enemies to automatically transform. Ignition gains a rank with every activation. Every rank gives regular DALVEVIK +{1:P0} damage and max health and +{2:P0} attack and movement speed for the run. At rank {3}, Ignition gains 50% more damage and Dragon Convergence. Double-tap Jump during Ignition to toggle flight.",
                DALVEVIKTransformation.DamageThreshold, DALVEVIKTransformation.BasePowerBonus(1), DALVEVIKTransformation.BaseSpeedBonus(1), DALVEVIKTransformation.DragonPowerRank));

            Language.Add(prefix + "PRIMARY_SLASH_NAME", "Spear Combo");
            // Whole-valued floats print without decimals in interpolation, so 2.8 × 100 shows as
            // "280" and the 10-meter radius as "10".
            Language.Add(prefix + "PRIMARY_SLASH_DESCRIPTION", $"<style=cIsUtility>Agile.</style>" +
$"Cut from each shoulder for <style=cIsDamage>{DALVEVIKStaticValues.spearDamageCoefficient * 100f}% damage</style> per cut, then slam for <style=cIsDamage>{DALVEVIKStaticValues.spearSlamDamageCoefficient * 100f}% damage</style> in a {DALVEVIKStaticValues.spearSlamRadius:g}-meter radius.");

            Language.Add(prefix + "LONGSWORD_NAME", "Longsword");
            // SlashDamage and DischargeDamage are fractions and are scaled by 100 before {0:g} and
            // {2:g} print them, while DischargeRange prints unchanged as meters. A SlashDamage of
            // 2.5 would read "250% damage per cut".
            Language.Add(prefix + "LONGSWORD_DESCRIPTION", string.Format("Equip the longsword and change Ignition to lightning. Sweep twice for <style=cIsDamage>{0:g}% damage per cut</style>, then fire a {1:g}-meter lightning blast for <style=cIsDamage>{2:g}% damage</style>.",
                LongswordCombo.SlashDamage * 100f, LongswordCombo.DischargeRange, LongswordCombo.DischargeDamage * 100f));

            Language.Add(
                prefix + "SECONDARY_SPEAR_NAME", "Spear Throw"
                );
            // spearThrowDamage is stored as a fraction and scaled by 100 here, so 3.5 would read
            // "350%".
            Language.Add(
                prefix + "SECONDARY_SPEAR_DESCRIPTION", 
                $"<style=cIsUtility>Agile.</style>" +
                $"Hurl the spear end over end for <style=cIsDamage>{DALVEVIKStaticValues.spearThrowDamage * 100f}% damage</style> on impact."
                );

            Language.Add(prefix + "LONGSWORD_ARC_NAME", "Lightning Arc");
            // Only the full-charge time, damage and radius come from LongswordArc; the tap figure
            // is the literal 650. FullChargeDamage is scaled by 100 and printed with N0, so 12.5
            // would read "1,250%".
            Language.Add(prefix + "LONGSWORD_ARC_DESCRIPTION", string.Format("Hold to charge and release to fire. The bolt grows in size, reach, and damage as you charge. A tap deals <style=cIsDamage>{0:N0}% damage</style>. Holding for {1:g} seconds deals <style=cIsDamage>{2:N0}% damage</style> in an {3:g}-meter radius.",
                650f, LongswordArc.FullChargeTime,
                LongswordArc.FullChargeDamage * 100f, LongswordArc.FullChargeRadius));

            Language.Add(prefix + "UTILITY_ROLL_NAME", "Roll");
            // The armor figure is literal text and is not read from any member.
            Language.Add(prefix + "UTILITY_ROLL_DESCRIPTION", "Roll a short distance, gaining <style=cIsUtility>300 armor</style>. <style=cIsUtility>You cannot be hit during the roll.</style>");

            Language.Add(prefix + "SPECIAL_FIREDOME_NAME", "Fire Dome");
            // {0} has no format specifier, so 4.5 × 100 prints as "450".
            Language.Add(prefix + "SPECIAL_FIREDOME_DESCRIPTION", string.Format(
                "Erupt for <style=cIsDamage>{0}% damage</style> and raise a {1:g}-meter dome for {2:g} seconds. The dome ignites other characters, including allies. DALVEVIK is immune.",
                DALVEVIKStaticValues.fireDomeEruptionDamage * 100f, DALVEVIKStaticValues.fireDomeRadius, DALVEVIKStaticValues.fireDomeDuration));

            Language.Add(prefix + "BLAZE_FIREBALL_NAME", "Blue Fireball");
            // Of the Blaze set, only this entry reads its damage from code, from
            // DALVEVIKBlueFireball.Damage. The slam and dragon texts carry their figures as
            // literals.
            Language.Add(prefix + "BLAZE_FIREBALL_DESCRIPTION", string.Format("Hurl blue fireballs from alternating hands. Each fireball bursts for <style=cIsDamage>{0:g}% damage</style> and ignites enemies.", DALVEVIKBlueFireball.Damage * 100f));
            Language.Add(prefix + "BLAZE_SLAM_NAME", "Falling Ember");
            Language.Add(prefix + "BLAZE_SLAM_DESCRIPTION", "Leap and drive both fists into the ground. The impact erupts outward for <style=cIsDamage>1,080% damage</style> and ignites enemies.");
            Language.Add(prefix + "BLAZE_DASH_NAME", "Flashfire");
            Language.Add(prefix + "BLAZE_DASH_DESCRIPTION", "Vanish into fire, blink a short distance toward your aim, and ignite enemies where you reappear.");
            Language.Add(prefix + "BLAZE_DRAGON_NAME", "Heavenly Dragon");
            Language.Add(prefix + "BLAZE_DRAGON_DESCRIPTION", "Split the sky and summon a diving dragon for <style=cIsDamage>2,200% damage</style>. It ignites and stuns enemies in a 34-meter radius that grows with Ignition rank.");

            Language.Add(prefix + "LONGSWORD_DOME_NAME", "Lightning Dome");
            Language.Add(prefix + "LONGSWORD_DOME_DESCRIPTION", string.Format(
                "Raise a {0:g}-meter dome for {1:g} seconds. Its expanding edge shocks enemies and lightning keeps striking inside.",
                DALVEVIKStaticValues.fireDomeRadius, DALVEVIKStaticValues.fireDomeDuration));
            // The Storm slam and dragon repeat the Blaze figures (1,080% and 2,200%) as separate
            // literals, so each copy must be edited on its own.
            Language.Add(prefix + "STORM_BOLT_NAME", "Lightning Blast");
            Language.Add(prefix + "STORM_BOLT_DESCRIPTION", "Fire blasts of lightning from alternating hands for <style=cIsDamage>410% damage</style> in the impact area.");
            Language.Add(prefix + "STORM_SLAM_NAME", "Thunder Slam");
            Language.Add(prefix + "STORM_SLAM_DESCRIPTION", "Leap and drive both fists into the ground. Electricity branches from the impact for <style=cIsDamage>1,080% damage</style>.");
            Language.Add(prefix + "STORM_DASH_NAME", "Lightning Dash");
            Language.Add(prefix + "STORM_DASH_DESCRIPTION", "Vanish in a flash, travel a short distance toward your aim, and shock enemies where you reappear.");
            // Shares the display name "Heavenly Dragon" with BLAZE_DRAGON_NAME but sits under its
            // own key.
            Language.Add(prefix + "STORM_DRAGON_NAME", "Heavenly Dragon");
            Language.Add(prefix + "STORM_DRAGON_DESCRIPTION", "Split the sky with lightning. The diving dragon roars and strikes for <style=cIsDamage>2,200% damage</style> in a radius that grows with Ignition rank.");

            Language.Add(
                prefix + "HAMMER_NAME", "Hammer of Light"
                );
            Language.Add(
                prefix + "HAMMER_DESCRIPTION",
                $"Slam from each shoulder for 365% damage in a {LightHammerCombo.SlamRadius:g}-meter radius, then smash the ground for 880% in a {LightHammerCombo.FinisherRadius:g}-meter radius. A wide wave of light travels forward for 475% damage."
                );
            Language.Add(prefix + "HAMMER_ARC_NAME", "Sun Arc");
            Language.Add(prefix + "HAMMER_ARC_DESCRIPTION", "Swing the hammer to fire a piercing flash of light for 530% damage.");
            Language.Add(prefix + "LIGHT_DOME_NAME", "Radiant Dome");
            // The size comes from radiantDomeRadius but the lifetime from fireDomeDuration, so the
            // fire, lightning and radiant dome texts all show the same duration.
            Language.Add(prefix + "LIGHT_DOME_DESCRIPTION", string.Format(
                "Raise a {0:g}-meter dome of light for {1:g} seconds. Its expanding edge stuns enemies and light keeps striking inside.",
                DALVEVIKStaticValues.radiantDomeRadius, DALVEVIKStaticValues.fireDomeDuration));
            Language.Add(prefix + "DRAGON_POWER_NAME", "Dragon Convergence");
            // The passive description names the rank that grants this power, through
            // DALVEVIKTransformation.DragonPowerRank in its {3}.
            Language.Add(prefix + "DRAGON_POWER_DESCRIPTION", "Command the fire, lightning, and golden dragons to dive at the aimed area in sequence. Each dragon strikes for <style=cIsDamage>2,200% damage</style> in a radius that grows with Ignition rank.");

            // Every damage, hit count and radius in the Light set from here on is literal text and
            // is not read from any member.
            Language.Add(
                prefix + "LIGHT_BEAM_NAME", "Daybreak Beam"
                );
            Language.Add(
                prefix + "LIGHT_BEAM_DESCRIPTION", "Brace both hands and channel a piercing beam of light for 6 hits of 300% damage each."
                );
            Language.Add(prefix + "LIGHT_SLAM_NAME", "Sunfall Slam");
            Language.Add(prefix + "LIGHT_SLAM_DESCRIPTION", "Leap and drive both fists down for 1,080% damage. The impact sends light forward along the ground.");
            Language.Add(prefix + "LIGHT_DASH_NAME", "Flashstep");
            Language.Add(prefix + "LIGHT_DASH_DESCRIPTION", "Vanish into light, blink toward your aim, and stun enemies where you reappear.");
            Language.Add(prefix + "LIGHT_DRAGON_NAME", "Radiant Dragon");
            Language.Add(prefix + "LIGHT_DRAGON_DESCRIPTION", "Split the sky and call down a golden dragon for 2,200% damage. Its stun radius grows with Ignition rank.");

            // This achievement identifier must match the one passed in DALVEVIKUnlockables. Both derive
            // the same name token from it, and this line gives that token its text.
            Language.Add(Modules.Tokens.GetAchievementNameToken("ZENMEVIK_DALVEVIK_masteryAchievement"), "DALVEVIK: Mastery");
            // The description key comes from the same achievement identifier as the name key
            // above. Both keys are built by Modules.Tokens and not from the prefix.
            Language.Add(Modules.Tokens.GetAchievementDescriptionToken("ZENMEVIK_DALVEVIK_masteryAchievement"), "As DALVEVIK, beat the game or obliterate on Monsoon.");
        }
    }
}
