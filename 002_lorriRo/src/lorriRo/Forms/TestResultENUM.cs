/*
 * Lists the result states of a test as fixed integers 0 to 3.
 */
using lorriRo.Application;
using System.Windows.Forms;

namespace lorriRo.Forms
{
	enum TestResultENUM
	{
		Nothing = 0,
		Pass = 1,
		Fail = 2,
		Waiting = 3
	}
}
