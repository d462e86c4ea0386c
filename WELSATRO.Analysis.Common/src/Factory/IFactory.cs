/*
 * Covariant factory: an IFactory<Derived> can stand where IFactory<Base> is expected.
 */
namespace WELSATRO.Analysis.Common.Factory {

    public interface IFactory<out T> {
        T Make();
    }
}
