/*
 * Gives the arithmetic parser a rate function that takes one transition name. When substitution is
 * on, the call is replaced by that transition's parsed rate expression; otherwise it stays an
 * unevaluated function node. One constructor takes an IPetriNet and the other a PetriNetBase net.
 * Every helper checks petriNet first: if it is set, transitions are matched by Name with
 * RateFunction; if not, by HierarchicalName with Distrib.RateLinearCombination.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Antlr4.Runtime.Misc;
using WELSATRO.Analysis.Common.PetriNet;
using ZetaModelChecker.TemporalLogics.Arithmetic.ExpressionTree;
using ZetaModelChecker.TemporalLogics.Arithmetic.FunctionExtensions;
using ZetaModelChecker.TemporalLogics.Arithmetic.Transformers;
using ZetaModelChecker.TemporalLogics.Common.ExpressionTree;
using Node = PetriNetBase.Node;
using IPetriNet = WELSATRO.Analysis.Common.PetriNet.IPetriNet;
using Transition = PetriNetBase.Transition;

namespace WELSATRO.Analysis.PetriNet.Rewards
{
    /// <summary>
    /// Class for performing the custom arithmetic function of rate solution algorithms, the rate function (rate).
    /// </summary>
    public class IndependentTransitionRateArithmeticExtensions : IFunctionBuilder, IFunctionExtension
    {
        #region Member variables

        /// <summary>
        /// The net from which the transitions are taken.
        /// </summary>
        private readonly IPetriNet petriNet;
        /// <summary>
        /// Names allowed as sensitivity variables when a substituted rate expression is parsed;
        /// only the IPetriNet constructor can leave it null.
        /// </summary>
        private readonly HashSet<string> variables;
        /// <summary>
        /// True to inline the transition's rate expression, false to keep rate(t) as a function
        /// node.
        /// </summary>
        private readonly bool substitute;

        /// <summary>
        /// Set only by the PetriNetBase constructor; the helpers use it only when petriNet is null.
        /// </summary>
        private readonly PetriNetBase.PetriNet net;

        #endregion

        #region Constructors

        /// <summary>
        /// Constructs an object for performing the custom arithmetic functions of rate solution algorithms.
        /// </summary>
        /// <param name="petriNet">The reference to the net.</param>
        public IndependentTransitionRateArithmeticExtensions(IPetriNet petriNet, IEnumerable<string> variables = null, bool substitute = true)
        {
            this.petriNet = petriNet;
            // Copied into a new set, so later changes to the caller's sequence do not alter the
            // allowed names.
            this.variables = variables == null ? null : new HashSet<string>(variables);
            this.substitute = substitute;
        }

        public IndependentTransitionRateArithmeticExtensions(PetriNetBase.PetriNet petriNet, bool substitute)
        {
            this.net = petriNet;
            this.substitute = substitute;

            // Here the sensitivity variables come from the net's own sensitivity parameters rather
            // than from the caller.
            variables = new HashSet<string>(petriNet.SensitivityNetParameterCollection.Select(p => p.Name));
        }
        #endregion

        public string ExtensionName
        {
            get { return "Rate Function (rate[1])"; }
        }

        private void CheckTransition(string name)
        {
            if (petriNet != null)
            {
                // SingleOrDefault also throws if more than one transition has this name, so the
                // name must match exactly one transition.
                if (petriNet.Transitions.SingleOrDefault(t => t.Name == name) == null)
                {
                    throw new InvalidOperationException("Unrecognized transition: " + name);
                }
            }
            else
            {
                if (net.GetTransitions().SingleOrDefault(t => t.HierarchicalName == name) == null)
                {
                    throw new InvalidOperationException("Unrecognized transition: " + name);
                }
            }
        }

        public bool CanBuildFunction(string name, int numberOfParameters)
        {
            // Matching is case-insensitive: "RATE" with one parameter is accepted, while "rate"
            // with two is not.
            name = name.ToLower();
            return name == "rate" && numberOfParameters == 1;
        }

        public Expression BuildFunction(ZetaModelChecker.TemporalLogics.Grammars.ArithmeticExpressionParser.FunctionContext functionContext, ArithmeticParser parser)
        {
            string functionName = functionContext.ID().GetText().ToLower();
            if (functionName != "rate")
            {
                throw new InvalidOperationException("Unrecognized rate function: " + functionName);
            }
            if (functionContext._Expressions.Count != 1)
            {
                throw new InvalidOperationException("Wrong number of parameters for rate function");
            }

            // A separate parser with no functions and only transition names as variables, so the
            // argument must be a plain transition reference.
            ArithmeticParser processTransitionRate = new ArithmeticParser(
                new IFunctionBuilder[0],
                new IVariableBuilder[]
                    {
                        new SimpleVariableBuilder("Transitions", GetTransitions()),
                    },
                false);
            Expression parameterExpression = functionContext._expr.Accept(processTransitionRate);
            VariableReference transitionVariable = parameterExpression as VariableReference;
            // Any other expression, such as a constant or a sum, is rejected here.
            if (transitionVariable == null)
            {
                throw new InvalidOperationException("Parameter of rate is not a transition variable: " + parameterExpression);
            }
            CheckTransition(transitionVariable.Name);

            // The rate text is parsed with the default functions, and the variable set, when there
            // is one, is declared under the name Sensitivity.
            if (substitute)
            {
                return ArithmeticParser.Parse(
                        GetRateFunction(transitionVariable.Name),
                        ArithmeticParser.DefaultFunctionBuilders,
                        variables == null ? new IVariableBuilder[0] : new IVariableBuilder[] { new SimpleVariableBuilder("Sensitivity", variables) },
                        variables == null);
            }
            else
            {
                // Keeps the function name as written rather than lowercased, with the checked
                // transition reference as its argument.
                return new Function(functionContext.ID().GetText(), parameterExpression);
            }
        }

        private IEnumerable<string> GetTransitions()
        {
            if (petriNet != null)
            {
                return petriNet.Transitions.Select(t => t.Name);
            }
            else
            {
                return net.GetTransitions().Select(t => t.HierarchicalName);
            }
        }

        /// <summary>
        /// Single throws if no transition or more than one has the name; BuildFunction has already
        /// checked this through CheckTransition.
        /// </summary>
        private string GetRateFunction(string name)
        {
            if (petriNet != null)
            {
                return petriNet.Transitions
                    .Single(t => t.Name == name).RateFunction;
            }
            else
            {
                return net.GetTransitions()
                    .Single(t => t.HierarchicalName == name).Distrib.RateLinearCombination;
            }
        }
    }
}
