"""Stand-in for lh_harness.supervisor (see lh_harness/__init__.py)."""
