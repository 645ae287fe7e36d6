/*
 * Empty PropertyAttribute subclasses that only mark fields; they carry no data.
 */
using UnityEngine;

namespace Shared {
    public class LayerAttribute : PropertyAttribute {

    }

    public class LayerMaskAttribute : PropertyAttribute {

    }
}
