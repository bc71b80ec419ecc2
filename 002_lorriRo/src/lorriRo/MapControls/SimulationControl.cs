/*
 * A map control that draws nothing and cannot be clicked; it only ties a simulation window to its
 * Visible state. Turning it visible creates the form on first use, starts the simulation and shows
 * the form owned by the main form. Hiding it closes the form and drops it.
 */
namespace lorriRo.MapControls
{
    using System;

    public class SimulationControl : MapControl
    {
        private IForm simulationForm;
        
        public override void InitializeControl()
        {
        }
        
        public override bool Render()
        {
            return false;
        }
        
        public override bool Visible
        {
            get
            {
                return base.Visible;
            }
            set
            {
                // Returning on an unchanged value keeps a repeated true from starting the
                // simulation again and showing the form a second time.
                if (base.Visible == value)
                {
                    return;
                }
                base.Visible = value;
                if (base.Visible)
                {
                    if (this.simulationForm == null)
                    {
                        this.simulationForm = Globals.AppSettings.CreateSimulationForm();
                    }
                    Globals.AppSettings.StartSimulation();
                    this.simulationForm.Show(lorriRo.AppContext.MainForm);
                }
                else if (this.simulationForm != null)
                {
                    this.simulationForm.Close();
                    // Clearing the reference makes the next show create a fresh form, since a
                    // closed one is not reused.
                    this.simulationForm = null;
                }
            }
        }
        
        public override bool Clickable
        {
            get
            {
                return false;
            }
        }
    }
}
