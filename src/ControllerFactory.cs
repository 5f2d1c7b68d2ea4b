using System;

namespace TorveFen
{
    /// <summary>
    /// Chooses the motion backend from TorveFen.ini.
    ///
    /// Adding a backend means implementing IMotionController and adding a case here.
    /// </summary>
    public static class ControllerFactory
    {
        public static IMotionController Create(HelmSettings cfg, out string error)
        {
            // A missing type defaults to KFLOP, and case and surrounding spaces are ignored.
            var type = (cfg.ControllerType ?? "KFLOP").Trim().ToUpperInvariant();
            switch (type)
            {
                case "KFLOP":
                // KOGNA goes through the same KflopController path.
                case "KOGNA":
                    return KflopController.Create(cfg, out error);

                default:
                    // The message shows the value exactly as written in the ini, not the
                    // normalised one.
                    error = "Unknown controller type \"" + cfg.ControllerType + "\" in TorveFen.ini " +
                            "— supported: KFLOP.";
                    return null;
            }
        }
    }
}
