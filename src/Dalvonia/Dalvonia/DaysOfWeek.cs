/*
 * Holds a set of weekdays both as a packed bit mask and as one bool per day. Sunday is bit 0
 * through Saturday at bit 6, and a separate AllDays flag is bit 7. The constructor decodes a mask
 * into the bools, and each IsX setter updates its bool and its bit together. vAddDay and the
 * DaysofWeek setter change only the mask, so the IsX getters still report the earlier bools
 * afterwards.
 */
namespace Dalvonia
{
    using System;

    public class DaysOfWeek
    {
        private bool bSunday;
        private bool bMonday;
        private bool bTuesday;
        private bool bWednesday;
        private bool bThursday;
        private bool bFriday;
        private bool bSaturday;
        private bool bAllDays;
        private int nDaysofWeek;

        public void vAddDay(enumDaysOfTheWeek enumDaysOfWeek)
        {
            // ORs the day's bit into the mask only. Adding a day that is already present changes
            // nothing.
            this.nDaysofWeek |= (int)enumDaysOfWeek;
        }

        /// <summary>
        /// For example, 0x22 sets IsMonday and IsFriday and leaves the other bools false. Bits
        /// above 0x80 stay in the mask but map to no property.
        /// </summary>
        public DaysOfWeek(int nDaysofWeek)
        {
            this.nDaysofWeek = nDaysofWeek;
            this.bSunday = Convert.ToBoolean((int)(nDaysofWeek & 1));
            this.bMonday = Convert.ToBoolean((int)(nDaysofWeek & 2));
            this.bTuesday = Convert.ToBoolean((int)(nDaysofWeek & 4));
            this.bWednesday = Convert.ToBoolean((int)(nDaysofWeek & 8));
            this.bThursday = Convert.ToBoolean((int)(nDaysofWeek & 0x10));
            this.bFriday = Convert.ToBoolean((int)(nDaysofWeek & 0x20));
            this.bSaturday = Convert.ToBoolean((int)(nDaysofWeek & 0x40));
            this.bAllDays = Convert.ToBoolean((int)(nDaysofWeek & 0x80));
        }

        public bool IsSunday
        {
            get
            {
                return this.bSunday;
            }
            set
            {
                this.bSunday = value;
                if (this.bSunday)
                {
                    this.nDaysofWeek |= 1;
                }
                else
                {
                    // In two's complement, -2 is the complement of 1, so this clears only the
                    // Sunday bit. The other setters clear their own bits the same way with -3, -5,
                    // -9, -17, -33, -65 and -129.
                    this.nDaysofWeek &= -2;
                }
            }
        }

        public bool IsMonday
        {
            get
            {
                return this.bMonday;
            }
            set
            {
                this.bMonday = value;
                if (this.bMonday)
                {
                    this.nDaysofWeek |= 2;
                }
                else
                {
                    this.nDaysofWeek &= -3;
                }
            }
        }

        public bool IsTuesday
        {
            get
            {
                return this.bTuesday;
            }
            set
            {
                this.bTuesday = value;
                if (this.bTuesday)
                {
                    this.nDaysofWeek |= 4;
                }
                else
                {
                    this.nDaysofWeek &= -5;
                }
            }
        }

        public bool IsWednesday
        {
            get
            {
                return this.bWednesday;
            }
            set
            {
                this.bWednesday = value;
                if (this.bWednesday)
                {
                    this.nDaysofWeek |= 8;
                }
                else
                {
                    this.nDaysofWeek &= -9;
                }
            }
        }

        public bool IsThursday
        {
            get
            {
                return this.bThursday;
            }
            set
            {
                this.bThursday = value;
                if (this.bThursday)
                {
                    this.nDaysofWeek |= 0x10;
                }
                else
                {
                    this.nDaysofWeek &= -17;
                }
            }
        }

        public bool IsFriday
        {
            get
            {
                return this.bFriday;
            }
            set
            {
                this.bFriday = value;
                if (this.bFriday)
                {
                    this.nDaysofWeek |= 0x20;
                }
                else
                {
                    this.nDaysofWeek &= -33;
                }
            }
        }

        public bool IsSaturday
        {
            get
            {
                return this.bSaturday;
            }
            set
            {
                this.bSaturday = value;
                if (this.bSaturday)
                {
                    this.nDaysofWeek |= 0x40;
                }
                else
                {
                    this.nDaysofWeek &= -65;
                }
            }
        }

        public bool IsAllDays
        {
            get
            {
                return this.bAllDays;
            }
            set
            {
                this.bAllDays = value;
                if (this.bAllDays)
                {
                    // AllDays is an independent bit. Setting it does not set the seven day bits or
                    // their bools.
                    this.nDaysofWeek |= 0x80;
                }
                else
                {
                    this.nDaysofWeek &= -129;
                }
            }
        }

        public int DaysofWeek
        {
            get
            {
                return this.nDaysofWeek;
            }
            set
            {
                // Replaces the mask without decoding it into the bools again.
                this.nDaysofWeek = value;
            }
        }

        /// <summary>
        /// The values match the bits used by the constructor and setters. Casting a combination
        /// such as Monday | Friday to int gives 0x22.
        /// </summary>
        public enum enumDaysOfTheWeek
        {
            Sunday = 1,
            Monday = 2,
            Tuesday = 4,
            Wednesday = 8,
            Thursday = 0x10,
            Friday = 0x20,
            Saturday = 0x40,
            AllDays = 0x80,
        }
    }
}
