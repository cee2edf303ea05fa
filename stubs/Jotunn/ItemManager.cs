// Stand-in for Jotunn's ItemManager (status effect part): keeps the mods' status effects and puts
// them into ObjectDB.m_StatusEffects when it wakes (at once when it is already up).
using System.Collections.Generic;
using BepInEx.Logging;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class ItemManager
    {
        private static ItemManager instance;
        private static readonly ManualLogSource log = new ManualLogSource("Jotunn");

        private readonly List<CustomStatusEffect> statusEffects = new List<CustomStatusEffect>();

        public static ItemManager Instance => instance ??= new ItemManager();

        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            StatusEffect se = customStatusEffect?.StatusEffect;
            if (se == null)
            {
                log.LogWarning("A custom status effect without a StatusEffect was not added");
                return false;
            }
            statusEffects.RemoveAll(c => c.StatusEffect == null);
            int hash = se.NameHash();
            CustomStatusEffect old = statusEffects.Find(c => c.StatusEffect.NameHash() == hash);
            if (old != null && old.StatusEffect != se)
            {
                log.LogWarning("Status effect " + se.name + " already exists, not added");
                return false;
            }
            if (old == null)
            {
                statusEffects.Add(customStatusEffect);
            }
            ObjectDB db = ObjectDB.instance;
            if (db != null)
            {
                Register(db, se);
            }
            return true;
        }

        internal void RegisterAll(ObjectDB db)
        {
            statusEffects.RemoveAll(c => c.StatusEffect == null);
            foreach (CustomStatusEffect custom in statusEffects)
            {
                Register(db, custom.StatusEffect);
            }
        }

        private static void Register(ObjectDB db, StatusEffect se)
        {
            int hash = se.NameHash();
            db.m_StatusEffects.RemoveAll(s => s == null || (s != se && s.NameHash() == hash));
            if (!db.m_StatusEffects.Contains(se))
            {
                db.m_StatusEffects.Add(se);
            }
        }
    }
}
