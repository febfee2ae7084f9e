"""Stand-in for the LongHorizon harness Python package lh_harness (PyPI lh-harness, not reachable here): only the
control calls the app makes (supervisor.control_bus.ControlBus, supervisor.service.RunSupervisor), working on the run
folders that the stubs/bin/lh-harness stand-in writes. Put stubs/python on PYTHONPATH."""
