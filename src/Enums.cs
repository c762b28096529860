/*
 * Defines fixed choice sets for graph kind, axis time step, blood pressure field and region; three
 * of the four end with a None member.
 */
namespace Nautilus
{
    public enum EnumGraph
    {
        BP_Values,
        BP_Tendency,
        PWV_Tendency,
        None
    }

    public enum EnumAxis
    {
        Min,
        Mins_10,
        Hr,
        Day,
        Week,
        Mon,
        None
    }

    public enum EnumBloodPressure
    {
        systolic,
        diastolic
    }

    public enum  EnumRegion
    { 
        Europe,
        Africa,
        Asia,
        Australia,
        NorthAmerica,
        SouthAmerica,
        None
    }


}
