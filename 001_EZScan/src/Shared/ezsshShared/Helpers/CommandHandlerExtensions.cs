/*
 * Lets a System.CommandLine command take an action with twelve typed option values. The registered
 * handler reads each option from the invocation's parse result and passes the values to the action
 * by position.
 */
using System.CommandLine;

namespace ezsshShared.Helpers
{
    public static class CommandHandlerExtensions
    {
        /// <summary>
        /// Sets a handler of twelve options, handing each option's value from the parse result
        /// </summary>
        public static void SetHandler<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12>(this Command command,
            Action<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12> handle,
            Option<T1> option1, Option<T2> option2, Option<T3> option3, Option<T4> option4, Option<T5> option5, Option<T6> option6,
            Option<T7> option7, Option<T8> option8, Option<T9> option9, Option<T10> option10, Option<T11> option11, Option<T12> option12)
        {
            command.SetHandler(context =>
            {
                var result = context.ParseResult;
                // Values are passed in option order, so two options of the same type given in
                // swapped order still compile but swap their values. An option not given on the
                // command line yields its default.
                handle(result.GetValueForOption(option1), result.GetValueForOption(option2), result.GetValueForOption(option3),
                    result.GetValueForOption(option4), result.GetValueForOption(option5), result.GetValueForOption(option6),
                    result.GetValueForOption(option7), result.GetValueForOption(option8), result.GetValueForOption(option9),
                    result.GetValueForOption(option10), result.GetValueForOption(option11), result.GetValueForOption(option12));
            });
        }
    }
}
