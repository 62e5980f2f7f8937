/*
 * Declares the nested Styleable resource class; its private constructor blocks construction.
 */
namespace LorreDor.Droid {
    public partial class Resource {

        public partial class Styleable {
            
            private Styleable() {
            }
        }
    }
}
