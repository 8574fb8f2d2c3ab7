/*
 * Declares four step states: waiting, active, complete and failed.
 */
namespace DraleTro.Launcher;

public enum StepState { Waiting, Active, Complete, Failed }
