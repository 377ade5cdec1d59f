// Stand-in of the Unity engine API: the post-processing stack's behaviour and profile (settings only).
namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        /// <summary>
        /// CreateInstance only calls the constructor, so T needs a public parameterless one;
        /// Unity's version has no such constraint.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }
}

namespace UnityEngine.PostProcessing
{
    public abstract class PostProcessingModel
    {
        public bool enabled { get; set; }
        internal PostProcessingModel Copy() => (PostProcessingModel)MemberwiseClone();
    }

    public class EyeAdaptationModel : PostProcessingModel
    {
        public struct Settings
        {
            public float minLuminance, maxLuminance, lowPercent, highPercent, speedUp, speedDown;
        }
        public Settings settings { get; set; } = new Settings { minLuminance = -5f, maxLuminance = 1f, lowPercent = 45f, highPercent = 95f, speedUp = 2f, speedDown = 1f };
    }

    public class AntialiasingModel : PostProcessingModel
    {
        public enum Method { Fxaa, Taa }
        public struct Settings
        {
            public Method method;
        }
        public Settings settings { get; set; }
    }

    /// <summary>
    /// These models hold only the enabled flag, while the package's models each carry their own
    /// settings.
    /// </summary>
    public class MotionBlurModel : PostProcessingModel { }
    public class DitheringModel : PostProcessingModel { }
    public class BloomModel : PostProcessingModel { }
    public class ColorGradingModel : PostProcessingModel { }

    public class PostProcessingProfile : ScriptableObject
    {
        public EyeAdaptationModel eyeAdaptation = new EyeAdaptationModel();
        public AntialiasingModel antialiasing = new AntialiasingModel();
        public MotionBlurModel motionBlur = new MotionBlurModel();
        public DitheringModel dithering = new DitheringModel();
        public BloomModel bloom = new BloomModel();
        public ColorGradingModel colorGrading = new ColorGradingModel();

        internal override void OnCloned()
        {
            eyeAdaptation = (EyeAdaptationModel)eyeAdaptation.Copy();
            antialiasing = (AntialiasingModel)antialiasing.Copy();
            motionBlur = (MotionBlurModel)motionBlur.Copy();
            dithering = (DitheringModel)dithering.Copy();
            bloom = (BloomModel)bloom.Copy();
            colorGrading = (ColorGradingModel)colorGrading.Copy();
        }
    }

    public class PostProcessingBehaviour : MonoBehaviour
    {
        public PostProcessingProfile profile;
    }
}
