/*
 * Describes one player's race setup: ID, start slot, character, vehicle, two weapons and colour.
 * Serialize writes these seven values in declaration order, and StartRaceImmediately embeds them.
 * The weapon helpers pick random codes but do not assign them.
 */
using DarkRift;
using OverShootGeneralPlugin.Base;
using System;

namespace OverShootGeneralPlugin.GameEvents.Objects
{
    public class PlayerConfigure : IDarkRiftSerializable
    {
        public UInt16 PlayerId
        {
            get;
            set;
        }
        public UInt16 StartPosition
        {
            get;
            set;
        }

        public UInt16 Character
        {
            get;
            set;
        }
        public UInt16 Vehicle
        {
            get;
            set;
        }
        public UInt16 PrimaryWeapon
        {
            get;
            set;
        }
        public UInt16 SecondaryWeapon
        {
            get;
            set;
        }
        public ColorNetwork Color
        {
            get;
            set;
        }

        public PlayerConfigure()
        {
        }
        public void Deserialize(DeserializeEvent e)
        {
            PlayerId = e.Reader.ReadUInt16();
            StartPosition = e.Reader.ReadUInt16();
        }

        public void Serialize(SerializeEvent e)
        {
            e.Writer.Write(PlayerId);
            e.Writer.Write(StartPosition);
            e.Writer.Write(Character);
            e.Writer.Write(Vehicle);
            e.Writer.Write(PrimaryWeapon);
            e.Writer.Write(SecondaryWeapon);
            // Color is written as a nested serializable of three floats.
            e.Writer.Write(Color);
        }

        /// <summary>
        /// Picks a code from 0 to 4, since Next's upper bound is exclusive, and retries until it
        /// differs from SecondaryWeapon. With five codes and one excluded, each draw succeeds with
        /// probability 4/5.
        /// </summary>
        public UInt16 SelectPrimaryWeapon()
        {
            UInt16 newPrimaryWeapon = (UInt16)new Random().Next(0, GameConstants.LAST_WEAPON_CODE);

            while (newPrimaryWeapon == SecondaryWeapon)
                newPrimaryWeapon = (UInt16)new Random().Next(0, GameConstants.LAST_WEAPON_CODE);

            return newPrimaryWeapon;
        }

        /// <summary>
        /// Uses the same retry rule against PrimaryWeapon. The result is returned, not stored, so
        /// assign it before serializing.
        /// </summary>
        public UInt16 SelectSecondaryWeapon()
        {
            UInt16 newSecondaryWeapon = (UInt16)new Random().Next(0, GameConstants.LAST_WEAPON_CODE);

            while (newSecondaryWeapon == PrimaryWeapon)
                newSecondaryWeapon = (UInt16)new Random().Next(0, GameConstants.LAST_WEAPON_CODE);

            return newSecondaryWeapon;
        }
    }
}
