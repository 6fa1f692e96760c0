/* Stand-in for Windows' kernel32.dll: only SetThreadExecutionState, which Engine.PerformTask calls.
   There is no power manager to tell here: it keeps each thread's state and returns the one before,
   as kernel32 does (0 would mean failure). */
#define ES_CONTINUOUS 0x80000000u

static __thread unsigned int state = ES_CONTINUOUS;

unsigned int SetThreadExecutionState(unsigned int esFlags)
{
	unsigned int before = state;
	state = esFlags;
	return before;
}
