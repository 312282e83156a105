/*
 * Memory pressure levels from none to critical, plus three temperature grades.
 */
namespace Tweaker.Runtime.Memory;

public enum PressureLevel { None, Moderate, High, Critical }

public enum Temperature { Hot, Warm, Cold }
