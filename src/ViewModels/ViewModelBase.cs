/*
 * A ReactiveObject base with an empty constructor and no members of its own.
 */
using ReactiveUI;

namespace Esigner.ViewModels
{
    public class ViewModelBase:ReactiveObject
    {
        public ViewModelBase() { }
    }
}
